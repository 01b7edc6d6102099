// Stands in for the public types of System.Management (WMI) that the hardware monitor uses:
// ManagementObjectSearcher, ManagementClass, ManagementObjectCollection and its nested
// ManagementObjectEnumerator, ManagementBaseObject/ManagementObject with the string indexer and
// Properties, PropertyData and ManagementException. Names and member shapes follow the real
// reference assembly, since the callers are compiled against it. Queries are answered by
// Repository (Repository.cs) from the JSON file named by HWMON_WMI.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    [Serializable]
    public class ManagementException : SystemException
    {
        public ManagementException() : base("Generic failure ") { }
        public ManagementException(string message) : base(message) { }
        public ManagementException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Only Name and Value are kept; the real PropertyData also exposes Type, IsArray and
    /// Qualifiers.
    /// </summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : ICollection, IEnumerable
    {
        private readonly List<PropertyData> _items;

        internal PropertyDataCollection(List<PropertyData> items)
        {
            _items = items;
        }

        // WMI property names are case-insensitive; an unknown name fails as WMI does.
        public virtual PropertyData this[string propertyName]
        {
            get
            {
                if (propertyName == null)
                {
                    throw new ArgumentNullException("propertyName");
                }
                foreach (PropertyData p in _items)
                {
                    if (string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return p;
                    }
                }
                throw new ManagementException("Not found ");
            }
        }

        public int Count { get { return _items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class ManagementBaseObject
    {
        private readonly PropertyDataCollection _properties;

        internal ManagementBaseObject(List<PropertyData> properties)
        {
            _properties = new PropertyDataCollection(properties);
        }

        public virtual PropertyDataCollection Properties { get { return _properties; } }

        /// <summary>
        /// Read-only in this stub, while the real indexer also has a setter that changes the
        /// property value.
        /// </summary>
        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<PropertyData> properties) : base(properties) { }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string _className;

        // A path may name the namespace too ("root\cimv2:Win32_BIOS"); only the class is kept.
        public ManagementClass(string path) : base(new List<PropertyData>())
        {
            string p = path ?? string.Empty;
            int colon = p.LastIndexOf(':');
            // The namespace part of the path is dropped and GetInstances always reads root\cimv2,
            // while the real ManagementClass binds to the namespace the path names.
            _className = colon >= 0 ? p.Substring(colon + 1) : p;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Repository.DefaultScope, _className, null);
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) : this(Repository.DefaultScope, queryString) { }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        // As in WMI, a bad query or class fails when the result is enumerated.
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(_scope, null, _query);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        private readonly string _scope;
        private readonly string _className;
        private readonly string _query;

        internal ManagementObjectCollection(string scope, string className, string query)
        {
            _scope = scope;
            _className = className;
            _query = query;
        }

        private List<ManagementBaseObject> Run()
        {
            return _query != null ? Repository.Query(_scope, _query) : Repository.Instances(_scope, _className);
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(Run());
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public int Count { get { return Run().Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { ((ICollection)Run()).CopyTo(array, index); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> _items;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                _items = items;
            }

            public ManagementBaseObject Current
            {
                get
                {
                    if (_index < 0 || _index >= _items.Count)
                    {
                        throw new InvalidOperationException();
                    }
                    return _items[_index];
                }
            }

            object IEnumerator.Current { get { return Current; } }

            public bool MoveNext()
            {
                if (_index < _items.Count)
                {
                    _index++;
                }
                return _index < _items.Count;
            }

            public void Reset() { _index = -1; }
            public void Dispose() { }
        }
    }
}
