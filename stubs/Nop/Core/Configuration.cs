// Stand-in for nopCommerce (not the real framework): settings marker interface.
namespace Nop.Core.Configuration;

/// <summary>A settings class: every public property is stored as a Setting row "{ClassName}.{Property}".</summary>
public interface ISettings
{
}
