// Stand-in for the site's Map plugin: the exported part that lets a DirectoryCatalog list this assembly.
using System.ComponentModel.Composition;

namespace Fendaza.TSI.Plugins.Map
{
    [Export]
    public class MapPlugin
    {
    }
}
