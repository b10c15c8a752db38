// Stand-in for the outside Moonlit library, which no package registry serves: only what this project calls.
namespace Moonlit.DependencyInjection
{
    /// <summary>
    /// Marks a class meant to be registered as a transient service.
    /// </summary>
    public interface ITransientDependency
    {
    }
}
