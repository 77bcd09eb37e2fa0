// Stand-in for Microsoft.Web.Administration: no IIS runs here, so the server has no application pools and the applicationHost sections are empty.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElement
    {
        private readonly Dictionary<string, object> _attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ConfigurationElement> _children = new Dictionary<string, ConfigurationElement>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ConfigurationElementCollection> _collections = new Dictionary<string, ConfigurationElementCollection>(StringComparer.OrdinalIgnoreCase);
        private readonly ConfigurationElementCollection _collection = new ConfigurationElementCollection();

        public object this[string attributeName] => GetAttributeValue(attributeName);
        public object GetAttributeValue(string attributeName) { return _attributes.TryGetValue(attributeName, out object v) ? v : null; }

        public ConfigurationElement GetChildElement(string elementName)
        {
            if (!_children.TryGetValue(elementName, out var child)) _children[elementName] = child = new ConfigurationElement();
            return child;
        }

        public ConfigurationElementCollection GetCollection() { return _collection; }

        public ConfigurationElementCollection GetCollection(string collectionName)
        {
            if (!_collections.TryGetValue(collectionName, out var c)) _collections[collectionName] = c = new ConfigurationElementCollection();
            return c;
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        private readonly List<ConfigurationElement> _items = new List<ConfigurationElement>();
        public IEnumerator<ConfigurationElement> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ConfigurationSection : ConfigurationElement { }

    public static class WebConfigurationManager
    {
        /// <summary>Without IIS every section is empty.</summary>
        public static ConfigurationSection GetSection(string siteName, string virtualPath, string sectionPath) { return new ConfigurationSection(); }
    }

    public class ProcessModel
    {
        public string UserName { get; set; }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }
        public ProcessModel ProcessModel { get; } = new ProcessModel();
    }

    public class ApplicationPoolCollection : List<ApplicationPool> { }

    public class ServerManager : IDisposable
    {
        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();
        public void Dispose() { }
    }
}
