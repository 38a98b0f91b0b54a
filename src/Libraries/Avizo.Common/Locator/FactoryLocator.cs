/*
 * Keeps one factory per service type in a single process-wide instance. RegisterService replaces
 * any earlier factory for the same type, and GetService runs the factory on each call, returning
 * null when none is registered.
 */
using System;
using System.Collections.Concurrent;

namespace Maps.Avizo.Common.Locator
{
    /// <summary>
    /// Locates the factories of the services shared by the Amira-Avizo plug-ins.
    /// </summary>
    public class FactoryLocator
    {
        private readonly ConcurrentDictionary<Type, Func<object>> factories = new ConcurrentDictionary<Type, Func<object>>();

        public static FactoryLocator Current { get; } = new FactoryLocator();

        public void RegisterService<T>(Func<T> factory) where T : class
        {
            factories[typeof(T)] = factory;
        }

        public T GetService<T>() where T : class
        {
            return factories.TryGetValue(typeof(T), out var factory) ? (T)factory() : null;
        }
    }
}
