/*
 * Loads the com.hp.siam.*.dll files beside the program and acts on the first type whose
 * ManagementEntity name equals the first argument. With a KEY it obtains one object through the
 * type's bind method; otherwise it constructs a Singleton entity. With no METHOD it prints the
 * marked properties of that object or of every enumerated one; otherwise it runs the named task on
 * a document's text and prints both results.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Instrumentation;
using System.Reflection;

namespace WmiHost
{
    /// <summary>
    /// Does WMI's part for the providers beside it: finds a class by its ManagementEntity name,
    /// binds or enumerates it, prints its properties, and calls its tasks.
    /// usage: WmiHost CLASS [KEY] [METHOD DOCUMENT]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: WmiHost CLASS [KEY] [METHOD DOCUMENT]");
                return 2;
            }

            Type type = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "com.hp.siam.*.dll")
                .SelectMany(file => Assembly.LoadFrom(file).GetTypes())
                .FirstOrDefault(t => t.GetCustomAttribute<ManagementEntityAttribute>()?.Name == args[0]);
            if (type == null)
            {
                Console.WriteLine("Class not found: {0}", args[0]);
                return 1;
            }

            // An even argument count means args[1] is a KEY: 'C K' and 'C K M D' bind, while 'C'
            // and 'C M D' do not.
            string key = args.Length % 2 == 0 ? args[1] : null;
            object instance = null;
            if (key != null)
            {
                try
                {
                    // The key is the bind method's only argument. Anything it throws arrives
                    // wrapped in TargetInvocationException, and only the inner exception's type
                    // name is printed, with exit code 1.
                    instance = Bound(type, typeof(ManagementBindAttribute)).Invoke(null, new object[] { key });
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine("{0}: {1}", e.InnerException.GetType().Name, key);
                    return 1;
                }
            }
            else if (type.GetCustomAttribute<ManagementEntityAttribute>().Singleton)
            {
                instance = Activator.CreateInstance(type);
            }

            if (args.Length < 3)
            {
                // When there is no bound or singleton object, the enumerator method's result is
                // walked instead.
                foreach (object item in instance != null ? new[] { instance } : (IEnumerable)Bound(type, typeof(ManagementEnumeratorAttribute)).Invoke(null, null))
                {
                    foreach (PropertyInfo property in type.GetProperties().Where(p => p.IsDefined(typeof(ManagementProbeAttribute))
                        || p.IsDefined(typeof(ManagementConfigurationAttribute)) || p.IsDefined(typeof(ManagementKeyAttribute))))
                    {
                        Console.WriteLine("{0} = {1}", property.Name, property.GetValue(item));
                    }
                    Console.WriteLine();
                }
                return 0;
            }

            MethodInfo task = type.GetMethods().First(m => m.Name == args[args.Length - 2] && m.IsDefined(typeof(ManagementTaskAttribute)));
            // Invoke copies the task's out value back into the second slot of this array, so
            // parameters[1] is read after the call. A static task is invoked without an instance.
            object[] parameters = { File.ReadAllText(args[args.Length - 1]), null };
            Console.WriteLine("ReturnValue = {0}", task.Invoke(task.IsStatic ? null : instance, parameters));
            Console.WriteLine("xmlResponse = {0}", parameters[1]);
            return 0;
        }

        static MethodInfo Bound(Type type, Type attribute)
        {
            // First throws InvalidOperationException when no public static method carries the
            // attribute.
            return type.GetMethods(BindingFlags.Public | BindingFlags.Static).First(m => m.IsDefined(attribute));
        }
    }
}
