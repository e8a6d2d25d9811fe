// Stands in for the OpenNETCF.IO namespace (OpenNETCF Smart Device Framework), which
// YoshiDatabase imports but takes nothing from. A namespace exists in an assembly only through a
// type, hence the one empty internal class.
namespace OpenNETCF.IO
{
	internal sealed class NamespaceMarker
	{
	}
}
