// Stand-in for WMI and the firmware: answers queries and method calls from the machine file's state copy.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// Works on a copy of machine.xml named by WMI_STANDIN_STATE (default machine.state.xml beside
    /// this assembly). The copy is re-read on every call and written back after every change, so
    /// the state lasts across objects and processes as a firmware's does.
    /// </summary>
    internal static class Machine
    {
        private const string Utf16 = "<utf-16/>";
        private const string Beam = "<BEAM/>";

        private static readonly HashSet<string> Methods = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "HP_BIOSSettingInterface.SetBIOSSetting", "HP_BIOSSettingInterface.SetSystemDefaults",
            "hpqBIntM.hpqBIOSInt0", "hpqBIntM.hpqBIOSInt4", "hpqBIntM.hpqBIOSInt128", "hpqBIntM.hpqBIOSInt1024", "hpqBIntM.hpqBIOSInt4096"
        };

        private static string Folder
        {
            get { return Path.GetDirectoryName(typeof(Machine).Assembly.Location); }
        }

        private static string StatePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("WMI_STANDIN_STATE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Folder, "machine.state.xml") : path;
            }
        }

        internal static Dictionary<string, object> NewValues()
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static XDocument Load(string path)
        {
            return XDocument.Load(path, LoadOptions.PreserveWhitespace);
        }

        private static XDocument LoadState()
        {
            if (!File.Exists(StatePath))
            {
                File.Copy(Path.Combine(Folder, "machine.xml"), StatePath);
            }
            return Load(StatePath);
        }

        /// <summary>
        /// Strips a \\host\ prefix, failing as an unreachable host does unless it names this machine.
        /// </summary>
        private static XElement Namespace(XDocument doc, string scopePath)
        {
            string name = (scopePath ?? "").Replace('/', '\\');
            if (name.StartsWith(@"\\"))
            {
                int end = name.IndexOf('\\', 2);
                string host = end < 0 ? name.Substring(2) : name.Substring(2, end - 2);
                // Only ".", localhost or this machine's name, in any case, count as local. Any
                // other host fails with the RPC-unavailable COMException, where WMI would try to
                // connect to it.
                if (host != "." && !Same(host, "localhost") && !Same(host, Environment.MachineName))
                {
                    throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
                }
                name = end < 0 ? "" : name.Substring(end + 1);
            }
            name = name == "" ? @"root\cimv2" : name;
            XElement ns = doc.Root.Elements("namespace").FirstOrDefault(n => Same((string)n.Attribute("name"), name));
            if (ns == null)
            {
                throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace ");
            }
            return ns;
        }

        private static string[] Chain(XElement instance)
        {
            return ((string)instance.Attribute("class")).Split(':').Select(c => c.Trim()).ToArray();
        }

        internal static string[] ClassChain(string scopePath, string className)
        {
            return ClassChain(Namespace(LoadState(), scopePath), className);
        }

        /// <summary>
        /// Declared classes name their superclass; other classes are known from instance chains.
        /// </summary>
        private static string[] ClassChain(XElement ns, string className)
        {
            XElement decl = ns.Elements("class").FirstOrDefault(c => Same((string)c.Attribute("name"), className));
            if (decl != null)
            {
                string super = (string)decl.Attribute("superclass");
                return new[] { (string)decl.Attribute("name") }.Concat(super == null ? new string[0] : ClassChain(ns, super)).ToArray();
            }
            foreach (string[] chain in ns.Elements("instance").Select(Chain))
            {
                int at = Array.FindIndex(chain, c => Same(c, className));
                if (at >= 0)
                {
                    return chain.Skip(at).ToArray();
                }
            }
            throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class ");
        }

        private static object Parse(XElement p)
        {
            string v = p.Value;
            switch ((string)p.Attribute("type"))
            {
                case "uint32":
                    return uint.Parse(v, CultureInfo.InvariantCulture);
                case "boolean":
                    return bool.Parse(v);
                case "string[]":
                    return v.Length == 0 ? new string[0] : v.Split(',');
                case "byte[]":
                    return v.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
                default:
                    return v;
            }
        }

        private static ManagementObject ToObject(string ns, XElement instance)
        {
            Dictionary<string, object> values = NewValues();
            foreach (XElement p in instance.Elements())
            {
                values[p.Name.LocalName] = Parse(p);
            }
            return new ManagementObject(ns, Chain(instance), values);
        }

        /// <summary>
        /// Answers "select * from CLASS [where PROP = 'text' | "text"]", comparing strings as WMI
        /// does, without regard to case.
        /// </summary>
        internal static List<ManagementBaseObject> Select(string scopePath, string wql)
        {
            // Only this one query form is understood. WQL property lists, AND, OR, LIKE and other
            // operators, which WMI accepts, fail here as InvalidQuery.
            Match m = Regex.Match(wql ?? "", @"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)""))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query ");
            }
            Group literal = m.Groups[3].Success ? m.Groups[3] : m.Groups[4];
            return Query(scopePath, m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null, Regex.Replace(literal.Value, @"\\(.)", "$1"));
        }

        internal static List<ManagementBaseObject> Query(string scopePath, string className, string property, string text)
        {
            XElement ns = Namespace(LoadState(), scopePath);
            ClassChain(ns, className);
            object value;
            // Instances lacking the where property are dropped, so a property no class defines
            // yields an empty list, where WMI rejects such a query as invalid.
            return ns.Elements("instance").Where(i => Chain(i).Any(c => Same(c, className)))
                .Select(i => (ManagementBaseObject)ToObject((string)ns.Attribute("name"), i))
                .Where(o => property == null || (o.Values.TryGetValue(property, out value) && Same(Convert.ToString(value, CultureInfo.InvariantCulture), text)))
                .ToList();
        }

        internal static void CheckMethod(ManagementBaseObject target, string method)
        {
            if (!target.Chain.Any(c => Methods.Contains(c + "." + method)))
            {
                throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method ");
            }
        }

        private static object Arg(ManagementBaseObject args, string name)
        {
            object value;
            return args != null && args.Values.TryGetValue(name, out value) ? value : null;
        }

        internal static ManagementBaseObject Invoke(ManagementBaseObject target, string method, ManagementBaseObject args)
        {
            CheckMethod(target, method);
            XDocument doc = LoadState();
            XElement ns = Namespace(doc, target.Namespace);
            ManagementBaseObject result = new ManagementBaseObject(target.Namespace, new[] { "__PARAMETERS" }, NewValues());
            if (method.StartsWith("hpqBIOSInt", StringComparison.OrdinalIgnoreCase))
            {
                result["OutData"] = BiosInt(ns, int.Parse(method.Substring(10)), Arg(args, "InData") as ManagementBaseObject);
                return result;
            }
            XElement iface = ns.Elements("instance").First(i => Chain(i).Contains("HP_BIOSSettingInterface"));
            uint rc = Same(method, "SetBIOSSetting")
                ? SetSetting(ns, iface, Arg(args, "Name") as string, Arg(args, "Value") as string, Arg(args, "Password") as string)
                : SetDefaults(ns, iface, Arg(args, "Password") as string);
            if (rc == 0)
            {
                doc.Save(StatePath);
            }
            result["Return"] = rc;
            return result;
        }

        private static IEnumerable<XElement> Settings(XElement ns)
        {
            return ns.Elements("instance").Where(i => Chain(i).Contains("HP_BIOSSetting"));
        }

        private static uint Num(XElement setting, string name)
        {
            return (uint)Parse(setting.Element(name));
        }

        /// <summary>
        /// A "&lt;BEAM/&gt;" password must carry the interface's BEAM authorization. Otherwise, once a
        /// setup password is set, the password must be "&lt;utf-16/&gt;" followed by it.
        /// </summary>
        private static bool Authorized(XElement ns, XElement iface, string password)
        {
            password = password ?? "";
            if (password.StartsWith(Beam))
            {
                string token = (string)iface.Attribute("beam");
                return !string.IsNullOrEmpty(token) && password == Beam + token;
            }
            XElement setup = Settings(ns).FirstOrDefault(i => (string)i.Element("Name") == "Setup Password");
            string current = setup == null ? "" : ((string)setup.Attribute("password") ?? "");
            return current == "" || password == Utf16 + current;
        }

        /// <summary>
        /// Returns the firmware's codes: 0 done, 1 unknown setting, 5 value refused, 6 read-only or
        /// not authorized.
        /// </summary>
        private static uint SetSetting(XElement ns, XElement iface, string name, string value, string password)
        {
            XElement s = Settings(ns).FirstOrDefault(i => Same((string)i.Element("Name"), name));
            if (s == null)
            {
                return 1;
            }
            if (Num(s, "IsReadOnly") == 1 || !Authorized(ns, iface, password))
            {
                return 6;
            }
            if (value == null)
            {
                return 5;
            }
            switch (Chain(s)[1])
            {
                case "HP_BIOSEnumeration":
                    string[] possible = (string[])Parse(s.Element("PossibleValues"));
                    if (!possible.Contains(value))
                    {
                        return 5;
                    }
                    s.SetElementValue("CurrentValue", value);
                    s.SetElementValue("Value", string.Join(",", possible.Select(p => p == value ? "*" + p : p)));
                    return 0;
                case "HP_BIOSInteger":
                    uint n;
                    if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < Num(s, "LowerBound") || n > Num(s, "UpperBound"))
                    {
                        return 5;
                    }
                    s.SetElementValue("Value", n.ToString(CultureInfo.InvariantCulture));
                    return 0;
                case "HP_BIOSString":
                    if (value.Length < Num(s, "MinLength") || value.Length > Num(s, "MaxLength"))
                    {
                        return 5;
                    }
                    s.SetElementValue("Value", value);
                    return 0;
                case "HP_BIOSOrderedList":
                    string[] order = value.Split(',').Select(v => v.Trim()).ToArray();
                    if (!order.OrderBy(v => v, StringComparer.Ordinal).SequenceEqual(((string[])Parse(s.Element("Elements"))).OrderBy(v => v, StringComparer.Ordinal)))
                    {
                        return 5;
                    }
                    s.SetElementValue("Value", string.Join(",", order));
                    return 0;
                case "HP_BIOSPassword":
                    string pw = value.StartsWith(Utf16) ? value.Substring(Utf16.Length) : null;
                    if (pw == null || (pw.Length > 0 && (pw.Length < Num(s, "MinLength") || pw.Length > Num(s, "MaxLength"))))
                    {
                        return 5;
                    }
                    s.SetAttributeValue("password", pw);
                    s.SetElementValue("IsSet", pw.Length > 0 ? "1" : "0");
                    return 0;
                default:
                    return 5;
            }
        }

        /// <summary>
        /// Puts every setting but the passwords back as the shipped machine.xml holds it.
        /// </summary>
        private static uint SetDefaults(XElement ns, XElement iface, string password)
        {
            if (!Authorized(ns, iface, password))
            {
                return 6;
            }
            XElement shipped = Namespace(Load(Path.Combine(Folder, "machine.xml")), (string)ns.Attribute("name"));
            foreach (XElement s in Settings(ns).Where(i => Chain(i)[1] != "HP_BIOSPassword").ToList())
            {
                XElement d = Settings(shipped).FirstOrDefault(i => (string)i.Element("Name") == (string)s.Element("Name"));
                if (d != null)
                {
                    s.ReplaceWith(new XElement(d));
                }
            }
            return 0;
        }

        /// <summary>
        /// hpqBIOSInt{size}: command 0x20006 type 1 gives the audit record count in Data[0], type 2
        /// the record whose 1-based index is hpqBData[0], refused with the record's rwReturnCode
        /// where it has one. Other requests get a nonzero rwReturnCode (3 unknown command, 4
        /// unknown type, 5 bad index or output too small).
        /// </summary>
        private static ManagementBaseObject BiosInt(XElement ns, int size, ManagementBaseObject inData)
        {
            byte[] data = new byte[size];
            byte[] input = Arg(inData, "hpqBData") as byte[] ?? new byte[0];
            uint command = Convert.ToUInt32(Arg(inData, "Command")), type = Convert.ToUInt32(Arg(inData, "CommandType")), rc = 0;
            List<XElement> records = ns.Elements("auditlog").Elements("record").ToList();
            if (command != 0x20006)
            {
                rc = 3;
            }
            else if (type != 1 && type != 2)
            {
                rc = 4;
            }
            else if (type == 1 && size >= 1)
            {
                data[0] = (byte)records.Count;
            }
            else if (type == 2 && size >= 16 && input.Length > 0 && input[0] >= 1 && input[0] <= records.Count)
            {
                XElement record = records[input[0] - 1];
                rc = (uint?)record.Attribute("rwReturnCode") ?? 0;
                Record(record).CopyTo(data, 0);
            }
            else
            {
                rc = 5;
            }
            ManagementBaseObject outData = new ManagementBaseObject((string)ns.Attribute("name"), new[] { "hpqBDataOut" + size }, NewValues());
            outData["rwReturnCode"] = rc;
            outData["Data"] = data;
            return outData;
        }

        /// <summary>
        /// Lays a record out as the firmware does: status, message number, BCD second to year,
        /// source, event, severity, flags (bit 0 accurate, bits 1-2 system state), data 2 to 5.
        /// </summary>
        private static byte[] Record(XElement r)
        {
            Func<string, byte> b = name =>
            {
                string v = (string)r.Attribute(name) ?? "0";
                return v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToByte(v.Substring(2), 16) : byte.Parse(v, CultureInfo.InvariantCulture);
            };
            Func<int, byte> bcd = n => (byte)((n / 10 << 4) | (n % 10));
            DateTime t = DateTime.ParseExact((string)r.Attribute("timestamp"), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            byte flags = (byte)(((bool?)r.Attribute("accurate") == true ? 1 : 0) | ((b("systemState") & 3) << 1));
            return new[] { b("status"), b("messageNum"), bcd(t.Second), bcd(t.Minute), bcd(t.Hour), bcd(t.Day), bcd(t.Month), bcd(t.Year % 100),
                b("source"), b("event"), b("severity"), flags, b("data2"), b("data3"), b("data4"), b("data5") };
        }
    }
}
