// Stand-in for nopCommerce (not the real framework): base view models for pages, entities, grid searches and grid results.
namespace Nop.Web.Framework.Models;

public record BaseNopModel;

public record BaseNopEntityModel : BaseNopModel
{
    public virtual int Id { get; set; }
}

/// <summary>A grid search as DataTables posts it (Start, Length, Draw).</summary>
public abstract record BaseSearchModel : BaseNopModel
{
    public const int DefaultPageSize = 15;

    public int Page => Length > 0 ? Start / Length + 1 : 1;
    public int PageSize => Length;
    public int Start { get; set; }
    public int Length { get; set; } = DefaultPageSize;
    public string Draw { get; set; }

    public void SetGridPageSize()
    {
        if (Length == 0)
            Length = DefaultPageSize;
    }
}

/// <summary>A page of grid rows in the shape DataTables reads.</summary>
public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
{
    public IEnumerable<T> Data { get; set; }
    public string Draw { get; set; }
    public int RecordsTotal { get; set; }
    public int RecordsFiltered { get; set; }
}
