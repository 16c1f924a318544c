namespace Cordyceps.Resources
{
    /// <summary>What <see cref="IResourceProvider.ReadResource"/> gives back for one URI.</summary>
    public sealed class ResourceContent
    {
    }
}
