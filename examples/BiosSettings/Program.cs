/*
 * Performs one command-line action on the firmware settings through a BiosConfigurationWmi that
 * stays open for that action and is disposed after it. The first argument picks the action: list
 * and show print a setting's description with the value read by its name, while write and reset
 * print the code the library reports.
 */
using System;
using com.hp.dfm.bioswmi;
using com.hp.dfm.bioswmi.Exceptions;
using com.hp.dfm.bioswmi.Models;

namespace BiosSettings
{
    /// <summary>
    /// Uses the bioswmi library as a caller would: list, show, write and reset the firmware's
    /// settings.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: BiosSettings list | show NAME | write NAME VALUE [PASSWORD] | reset [PASSWORD]");
                // Exit code 2 means no arguments were given. A run that completes returns 0, even
                // for an unknown action, which matches no case and prints nothing.
                return 2;
            }

            using (var bios = new BiosConfigurationWmi())
            {
                string value;
                switch (args[0])
                {
                    case "list":
                        foreach (BiosSetting setting in bios.ReadSettings())
                        {
                            bios.GetBiosSettingValue(setting.Name, out value);
                            Console.WriteLine("{0} [{1}] = {2}", setting.Name, setting.Type, value);
                        }
                        Console.WriteLine("Setup password set: {0}", bios.IsPasswordSet);
                        break;
                    case "show":
                        // show and write read args[1] without a length check, so they require
                        // NAME; write also requires VALUE in args[2].
                        BiosSetting one = bios.ReadSetting(args[1]);
                        bios.GetBiosSettingValue(one.Name, out value);
                        Console.WriteLine("{0} [{1}] = {2}", one.Name, one.Type, value);
                        Console.WriteLine("Category: {0}, access: {1}, min: {2}, max: {3}", one.Category, one.Access, one.Min, one.Max);
                        // Only enumeration and ordered-list settings supply PossibleValues. For
                        // other setting types both casts give null, and no line is printed.
                        var choices = (one as BiosEnumerationSetting)?.PossibleValues ?? (one as BiosOrderedListSetting)?.PossibleValues;
                        if (choices != null)
                        {
                            Console.WriteLine("Possible values: {0}", string.Join(", ", choices));
                        }
                        break;
                    case "write":
                        Console.WriteLine("Return code: {0}", bios.SetBiosSettingValue(args[1], args[2], args.Length > 3 ? args[3] : null));
                        break;
                    case "reset":
                        try
                        {
                            // A missing password is passed as an empty string here, whereas write
                            // passes null. A BiosWmiMethodError is printed from its MethodError in
                            // the same format as a returned code.
                            Console.WriteLine("Return code: {0}", bios.ResetToDefaults(args.Length > 1 ? args[1] : ""));
                        }
                        catch (BiosWmiMethodError e)
                        {
                            Console.WriteLine("Return code: {0}", e.MethodError);
                        }
                        break;
                }
            }
            return 0;
        }
    }
}
