// Stand-in for the site's Search plugin: the exported part that lets a DirectoryCatalog list this assembly.
using System.ComponentModel.Composition;

namespace Fendaza.TSI.Plugins.Search
{
    [Export]
    public class SearchPlugin
    {
    }
}
