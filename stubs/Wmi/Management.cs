// Stand-in for WMI and the firmware: the System.Management types the callers use, answered by Machine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public enum ManagementStatus
    {
        NotFound = unchecked((int)0x80041002),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E)
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; private set; }
    }

    public class ManagementScope
    {
        internal readonly string PathText;

        public ManagementScope(string path)
        {
            PathText = path;
        }
    }

    public class ManagementPath
    {
        public string ClassName { get; set; }
        public string NamespacePath { get; set; } = @"root\cimv2";
    }

    public class ObjectQuery
    {
        private readonly string _queryString;

        public ObjectQuery(string query)
        {
            _queryString = query;
        }

        public virtual string QueryString
        {
            get { return _queryString; }
        }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string className) : base(null)
        {
            ClassName = className;
        }

        public string ClassName { get; set; }
        public string Condition { get; set; }

        public override string QueryString
        {
            get { return "select * from " + ClassName + (string.IsNullOrEmpty(Condition) ? "" : " where " + Condition); }
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope.PathText;
            _query = query.QueryString;
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Machine.Select(_scope, _query));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            _items = items;
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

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
                get { return _items[_index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++_index < _items.Count;
            }

            public void Reset()
            {
                _index = -1;
            }

            public void Dispose() { }
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            _values = values;
        }

        /// <summary>
        /// A property the object lacks throws NotFound, as WMI does.
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                object value;
                if (!_values.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException(ManagementStatus.NotFound, "Not found ");
                }
                return new PropertyData(propertyName, value);
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly string Namespace;
        internal readonly string[] Chain;
        internal readonly Dictionary<string, object> Values;

        /// <summary>
        /// chain holds the class followed by its superclasses, nearest first.
        /// </summary>
        internal ManagementBaseObject(string ns, string[] chain, Dictionary<string, object> values)
        {
            Namespace = ns;
            Chain = chain;
            Values = values;
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(Values); }
        }

        /// <summary>
        /// Only __CLASS and __SUPERCLASS exist here. WMI objects also carry system properties such
        /// as __PATH, __NAMESPACE and __SERVER, which throw NotFound in this stub.
        /// </summary>
        public PropertyDataCollection SystemProperties
        {
            get
            {
                Dictionary<string, object> system = Machine.NewValues();
                system["__CLASS"] = Chain[0];
                system["__SUPERCLASS"] = Chain.Length > 1 ? Chain[1] : null;
                return new PropertyDataCollection(system);
            }
        }

        public object this[string propertyName]
        {
            get { return (propertyName.StartsWith("__") ? SystemProperties : Properties)[propertyName].Value; }
            // The setter stores any name, where WMI throws ManagementException for a property the
            // class does not define.
            set { Values[propertyName] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string ns, string[] chain, Dictionary<string, object> values) : base(ns, chain, values) { }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            Machine.CheckMethod(this, methodName);
            return new ManagementBaseObject(Namespace, new[] { "__PARAMETERS" }, Machine.NewValues());
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // options is ignored here, while WMI applies it, for example its timeout.
            return Machine.Invoke(this, methodName, inParameters);
        }

        /// <summary>
        /// The stand-in's objects carry their properties already, so there is nothing to fetch.
        /// </summary>
        public void Get() { }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementPath path) : base(path.NamespacePath, new[] { path.ClassName }, Machine.NewValues()) { }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Machine.Query(Namespace, Chain[0], null, null));
        }

        public ManagementObject CreateInstance()
        {
            // A new instance starts with no properties, so reading one before setting it throws
            // NotFound, where a WMI instance holds the class's properties as null.
            // GetMethodParameters starts empty in the same way.
            return new ManagementObject(Namespace, Machine.ClassChain(Namespace, Chain[0]), Machine.NewValues());
        }
    }
}
