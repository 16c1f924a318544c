using System.Collections.Generic;

namespace Cordyceps.Resources
{
    /// <summary>
    /// One URI scheme the server answers on; requests are dispatched by URI prefix.
    /// </summary>
    public interface IResourceProvider
    {
        IEnumerable<object> ListResources();
        bool CanHandle(string uri);
        ResourceContent ReadResource(string uri);
    }
}
