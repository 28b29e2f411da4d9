// Stands in for WMI (System.Management) on machines without it, such as Linux: only the members
// that the cmdlets use. It serves one repository file, the one that the environment variable
// WMI_REPOSITORY names, else sample-repository.xml beside this assembly (see README).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        PacketPrivacy = 6
    }

    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        internal readonly string Computer;
        internal readonly string NamespacePath;

        /// <summary>
        /// The options are dropped here, so user name, password, authority and levels have no
        /// effect, unlike the library, which authenticates the connection with them.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Match m = Regex.Match(path, @"^\\\\([^\\]+)\\(.+)$");
            Computer = m.Success ? m.Groups[1].Value : ".";
            NamespacePath = m.Success ? m.Groups[2].Value : path;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
        public bool ReturnImmediately { get; set; }
    }

    public class ManagementPath
    {
        internal readonly string Path;

        public ManagementPath(string path)
        {
            Path = path;
        }
    }

    public class ObjectGetOptions
    {
        /// <summary>
        /// All three arguments are ignored here, whereas the library keeps them as the context,
        /// timeout and amended-qualifier setting of the get.
        /// </summary>
        public ObjectGetOptions(object context, TimeSpan timeout, bool useAmendedQualifiers)
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class PropertyData
    {
        internal string Type;
        private object value;

        internal PropertyData(string name, string type, object value)
        {
            Name = name;
            Type = type;
            this.value = value;
        }

        public string Name { get; }

        /// <summary>A value set is converted to the property's type, as WMI does.</summary>
        public object Value
        {
            get { return value; }
            set { this.value = Cim.Convert(value, ref Type); }
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            // A missing property throws KeyNotFoundException in this stub, where the library
            // throws ManagementException with the Not found status.
            get { return owner.Find(propertyName) ?? throw new KeyNotFoundException("Not found: " + propertyName); }
        }
    }

    public class ManagementBaseObject
    {
        internal string ClassName;
        internal readonly List<PropertyData> Items = new List<PropertyData>();

        internal ManagementBaseObject(string className)
        {
            ClassName = className;
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { SetPropertyValue(propertyName, value); }
        }

        public object GetPropertyValue(string propertyName)
        {
            return Properties[propertyName].Value;
        }

        /// <summary>Sets a property; one not there yet is added with the type of its value.</summary>
        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            PropertyData property = Find(propertyName);
            if (property == null)
            {
                property = new PropertyData(propertyName, null, null);
                Items.Add(property);
            }
            property.Value = propertyValue;
        }

        internal PropertyData Find(string name)
        {
            return Items.FirstOrDefault(p => Cim.Same(p.Name, name));
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementScope Scope;
        internal int Index;

        internal ManagementObject(string className) : base(className)
        {
        }

        /// <summary>Binds to the instance that the path names, in the scope's namespace.</summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(null)
        {
            Cim.ObjectPath named = Cim.ParsePath(path.Path);
            // The instance is read at once, and a missing one throws KeyNotFoundException from the
            // constructor; the library binds lazily, so a missing instance surfaces as a
            // ManagementException on first use.
            ManagementObject found = Repository.Open(scope).Instances(scope).FirstOrDefault(named.Names)
                ?? throw new KeyNotFoundException("Not found: " + path.Path);
            ClassName = found.ClassName;
            Items.AddRange(found.Items);
            Scope = scope;
            Index = found.Index;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            DsmDriver.Check(ClassName, methodName);
            // The in-parameters come back empty, so each value the caller sets is added with its
            // own value's type; the library returns an object that already holds the method's
            // declared in-parameters with their types.
            return new ManagementBaseObject("__PARAMETERS");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // The options are ignored here, unlike the library, which applies their timeout to the
            // call.
            return DsmDriver.Invoke(this, methodName, inParameters);
        }

        /// <summary>Writes this instance back to the repository.</summary>
        public void Put()
        {
            // Returns nothing here, where the library's Put returns the ManagementPath of the
            // written instance.
            Repository repository = Repository.Open(Scope);
            repository.Instances(Scope)[Index] = this;
            repository.Save();
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>The items were read whole from the file, so there is no enumerator to release.</summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        /// <summary>
        /// The options are not kept, so their Timeout and ReturnImmediately have no effect here.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// Runs SELECT * FROM Class [WHERE Property = 'value'] or
        /// ASSOCIATORS OF {Class.Key='value'} WHERE AssocClass = AssocClass on a fresh read of the repository.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            List<ManagementObject> all = Repository.Open(scope).Instances(scope);
            const string quoted = @"'((?:[^'\\]|\\.)*)'";
            Match m = Regex.Match(query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*" + quoted + @")?\s*$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                Cim.ObjectPath where = new Cim.ObjectPath(m.Groups[1].Value, m.Groups[2].Value, Cim.Unescape(m.Groups[3].Value));
                return new ManagementObjectCollection(all.Where(o => m.Groups[2].Success ? where.Names(o) : Cim.Same(o.ClassName, where.Class)).ToList());
            }
            m = Regex.Match(query.QueryString, @"^\s*ASSOCIATORS\s+OF\s+\{(\w+)\.(\w+)\s*=\s*" + quoted + @"\}\s+WHERE\s+AssocClass\s*=\s*(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                // Only the two query forms above are understood, and anything else throws
                // ArgumentException; the library passes any WQL to WMI and reports a bad query as
                // a ManagementException.
                throw new ArgumentException("Invalid query: " + query.QueryString);
            }
            Cim.ObjectPath source = new Cim.ObjectPath(m.Groups[1].Value, m.Groups[2].Value, Cim.Unescape(m.Groups[3].Value));
            List<ManagementObject> result = new List<ManagementObject>();
            foreach (ManagementObject association in all.Where(o => Cim.Same(o.ClassName, m.Groups[4].Value)))
            {
                List<Cim.ObjectPath> ends = association.Items.Where(p => p.Type == "ref").Select(p => Cim.ParsePath((string)p.Value)).ToList();
                if (ends.Any(source.Is))
                {
                    foreach (Cim.ObjectPath end in ends.Where(e => !source.Is(e)))
                    {
                        result.AddRange(all.Where(end.Names));
                    }
                }
            }
            return new ManagementObjectCollection(result);
        }
    }

    /// <summary>The repository file, read anew at each use.</summary>
    internal class Repository
    {
        private readonly string file;
        private readonly XDocument document;
        private readonly Dictionary<XElement, List<ManagementObject>> read = new Dictionary<XElement, List<ManagementObject>>();

        private Repository(string file)
        {
            this.file = file;
            document = XDocument.Load(file);
        }

        internal static Repository Open(ManagementScope scope)
        {
            // Any computer but this one is refused as unreachable, where the library would try to
            // connect to it.
            if (scope.Computer != "." && !Cim.Same(scope.Computer, "localhost") && !Cim.Same(scope.Computer, Environment.MachineName))
            {
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            }
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (String.IsNullOrEmpty(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(Repository).Assembly.Location), "sample-repository.xml");
            }
            return new Repository(file);
        }

        /// <summary>The instances of the scope's namespace, in the order of the file.</summary>
        internal List<ManagementObject> Instances(ManagementScope scope)
        {
            // An unknown namespace throws ArgumentException here, where the library throws
            // ManagementException with the invalid-namespace status.
            XElement ns = document.Root.Elements("Namespace").FirstOrDefault(n => Cim.Same((string)n.Attribute("Name"), scope.NamespacePath))
                ?? throw new ArgumentException("Invalid namespace " + scope.NamespacePath);
            if (!read.TryGetValue(ns, out List<ManagementObject> instances))
            {
                instances = ns.Elements("Instance").Select((e, i) =>
                {
                    ManagementObject o = (ManagementObject)Cim.Read(e, true);
                    o.Scope = scope;
                    o.Index = i;
                    return o;
                }).ToList();
                read[ns] = instances;
            }
            return instances;
        }

        internal void Save()
        {
            foreach (KeyValuePair<XElement, List<ManagementObject>> ns in read)
            {
                ns.Key.Elements("Instance").Remove();
                ns.Key.Add(ns.Value.Select(Cim.Write));
            }
            document.Save(file);
        }
    }

    /// <summary>CIM types, values and object paths as the repository file writes them.</summary>
    internal static class Cim
    {
        private static readonly List<KeyValuePair<string, Type>> Types = new List<KeyValuePair<string, Type>>();

        static Cim()
        {
            Type[] numbers = { typeof(byte), typeof(ushort), typeof(uint), typeof(ulong), typeof(int) };
            string[] names = { "uint8", "uint16", "uint32", "uint64", "sint32" };
            Types.Add(new KeyValuePair<string, Type>("string", typeof(string)));
            Types.Add(new KeyValuePair<string, Type>("ref", typeof(string)));
            Types.Add(new KeyValuePair<string, Type>("boolean", typeof(bool)));
            Types.Add(new KeyValuePair<string, Type>("object", typeof(ManagementBaseObject)));
            Types.Add(new KeyValuePair<string, Type>("object[]", typeof(ManagementBaseObject[])));
            for (int i = 0; i < numbers.Length; i++)
            {
                Types.Add(new KeyValuePair<string, Type>(names[i], numbers[i]));
                Types.Add(new KeyValuePair<string, Type>(names[i] + "[]", numbers[i].MakeArrayType()));
            }
        }

        internal static bool Same(string a, string b)
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static string Unescape(string text)
        {
            return Regex.Replace(text, @"\\(.)", "$1");
        }

        /// <summary>Converts a value to the .NET type of a CIM type; an unknown type is taken from the value.</summary>
        internal static object Convert(object value, ref string type)
        {
            if (value == null)
            {
                return null;
            }
            if (type == null)
            {
                Type valueType = value is ManagementBaseObject ? typeof(ManagementBaseObject) : value.GetType();
                type = Types.FirstOrDefault(t => t.Value == valueType).Key ?? throw new ArgumentException("Type mismatch: " + valueType);
            }
            string name = type;
            Type target = Types.First(t => t.Key == name).Value;
            if (target == typeof(ManagementBaseObject[]))
            {
                return ((IEnumerable)value).Cast<ManagementBaseObject>().ToArray();
            }
            if (target.IsArray)
            {
                Array source = (Array)value;
                Array array = Array.CreateInstance(target.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    array.SetValue(System.Convert.ChangeType(source.GetValue(i), target.GetElementType(), CultureInfo.InvariantCulture), i);
                }
                return array;
            }
            return target == typeof(ManagementBaseObject) ? (ManagementBaseObject)value : System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        internal static ManagementBaseObject Read(XElement instance, bool top)
        {
            string className = (string)instance.Attribute("Class");
            ManagementBaseObject o = top ? new ManagementObject(className) : new ManagementBaseObject(className);
            foreach (XElement property in instance.Elements("Property"))
            {
                string type = (string)property.Attribute("Type");
                object value;
                if (type == "object")
                {
                    XElement nested = property.Element("Instance");
                    value = nested == null ? null : Read(nested, false);
                }
                else if (type == "object[]")
                {
                    value = property.Elements("Instance").Select(e => Read(e, false)).ToArray();
                }
                else if (type.EndsWith("[]"))
                {
                    value = property.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    value = property.Value;
                }
                o.Items.Add(new PropertyData((string)property.Attribute("Name"), type, Convert(value, ref type)));
            }
            return o;
        }

        internal static XElement Write(ManagementBaseObject o)
        {
            return new XElement("Instance", new XAttribute("Class", o.ClassName), o.Items.Select(p =>
                new XElement("Property", new XAttribute("Name", p.Name), new XAttribute("Type", p.Type),
                    p.Value is ManagementBaseObject nested ? Write(nested)
                    : p.Value is ManagementBaseObject[] list ? list.Select(Write)
                    : p.Value is Array array ? String.Join(" ", array.Cast<IFormattable>().Select(n => n.ToString(null, CultureInfo.InvariantCulture)))
                    : p.Value is IFormattable number ? number.ToString(null, CultureInfo.InvariantCulture)
                    : (object)p.Value)));
        }

        /// <summary>An object path, Class.Key="value", with WMI's backslash escapes.</summary>
        internal static ObjectPath ParsePath(string path)
        {
            Match m = Regex.Match(path ?? "", @"^(?:\\\\[^:]*:)?(\w+)\.(\w+)\s*=\s*(?:""((?:[^""\\]|\\.)*)""|'((?:[^'\\]|\\.)*)')$");
            if (!m.Success)
            {
                throw new ArgumentException("Invalid object path: " + path);
            }
            return new ObjectPath(m.Groups[1].Value, m.Groups[2].Value, Unescape(m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value));
        }

        internal class ObjectPath
        {
            internal readonly string Class;
            internal readonly string Key;
            internal readonly string Value;

            internal ObjectPath(string className, string key, string value)
            {
                Class = className;
                Key = key;
                Value = value;
            }

            internal bool Names(ManagementBaseObject o)
            {
                PropertyData key = o.Find(Key);
                return Same(o.ClassName, Class) && key != null && Same(System.Convert.ToString(key.Value, CultureInfo.InvariantCulture), Value);
            }

            internal bool Is(ObjectPath other)
            {
                return Same(Class, other.Class) && Same(Key, other.Key) && Same(Value, other.Value);
            }
        }
    }
}
