// Stand-in for the RegisterInstance<T> extension of Unity 2-4 (Microsoft.Practices.Unity), which no
// registry serves; it hands on to the Unity 5 container.
using Unity;

namespace Microsoft.Practices.Unity
{
    /// <summary>
    /// Extensions of the Unity container under their old namespace.
    /// </summary>
    public static class UnityContainerExtensions
    {
        /// <summary>
        /// Registers a_instance as the object of type T.
        /// </summary>
        public static IUnityContainer RegisterInstance<T>(this IUnityContainer a_container, T a_instance)
        {
            return global::Unity.UnityContainerExtensions.RegisterInstance<T>(a_container, a_instance);
        }
    }
}
