/*
 * Does the engine's part: loads an engine config, fills the transaction's TagsObject and calls the
 * driver through IPINPad, one step per argument.
 *   ModularityMP3Example.exe CONFIG STEP...
 *   Name=value         sets that TagsObject element (or a PTxCoreProperties property)
 *   Method[:arg...]    calls that IPINPad method; Method@N calls it from another thread N s later
 *   settings[:BAUD]    prints the driver settings, or sets BaudRate and saves them
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity;

namespace ModularityMP3Example
{
    /// <summary>
    /// Drives a Modularity MP3 PIN pad driver from the command line as an engine would. Main
    /// deserializes the engine config from the XML file in the first argument, builds the driver
    /// around one TagsObject, and runs the remaining arguments in order. Value steps go to
    /// SetValue, which writes into the same TagsObject the driver was built with. Method steps go
    /// to Call, which picks an IPINPad overload by reflection and converts the text arguments with
    /// Convert. Delayed calls run on their own threads, and Main waits for all of them before
    /// printing every non-empty tag to standard output.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ModularityMP3Example.exe CONFIG STEP...");
                // Only a missing config path is rejected here. A config with no steps still builds
                // the driver and prints whatever tags are set.
                return 2;
            }

            PTxCoreConfig config;
            using (FileStream stream = File.OpenRead(args[0]))
                config = (PTxCoreConfig)new XmlSerializer(typeof(PTxCoreConfig)).Deserialize(stream);

            TagsObject tags = new TagsObject();
            IPINPad pinPad = new ModularityMP3PINPad(config, tags);
            // Driver logs and traces go to standard error, so standard output carries only step
            // results and the final tags.
            pinPad.PINPadEventLog += (sender, e) => Console.Error.WriteLine("log {0}{1}: {2}", e.LogLevel, e.IsError ? " (error)" : "", e.Text);
            pinPad.PINPadTraceEvent += (sender, e) => Console.Error.WriteLine("trace {0}: {1}", e.TraceMode, e.Text);

            List<Thread> later = new List<Thread>();
            foreach (string step in args.Skip(1))
            {
                // The tests run in this order. A step holding both '=' and '@', such as Note=a@b,
                // sets Note to a@b, and a method argument can never contain '='.
                if (step == "settings")
                {
                    ModularityMP3DriverConfig settings = ModularityMP3PINPad.GetDriverConfigObject();
                    Console.WriteLine("settings -> BaudRate {0}, Model {1}", settings.BaudRate, settings.Model);
                }
                else if (step.StartsWith("settings:"))
                {
                    ModularityMP3DriverConfig settings = ModularityMP3PINPad.GetDriverConfigObject();
                    settings.BaudRate = int.Parse(step.Substring("settings:".Length));
                    // Only BaudRate changes. The other settings, read just before, are written
                    // back as they were.
                    ModularityMP3PINPad.SetDriverConfigObject(settings);
                    Console.WriteLine("settings -> BaudRate {0} saved", settings.BaudRate);
                }
                else if (step.Contains("="))
                    SetValue(tags, step.Substring(0, step.IndexOf('=')), step.Substring(step.IndexOf('=') + 1));
                else if (step.Contains("@"))
                {
                    string call = step.Substring(0, step.LastIndexOf('@'));
                    int delay = (int)(double.Parse(step.Substring(step.LastIndexOf('@') + 1)) * 1000);
                    // The thread starts at once, so its wait overlaps the steps after it. In A@2
                    // B, A runs two seconds after B begins, while B is still running if it blocks.
                    // The call and delay variables are fresh in each iteration, so each thread
                    // keeps its own.
                    Thread thread = new Thread(() => { Thread.Sleep(delay); Call(pinPad, call); });
                    thread.Start();
                    later.Add(thread);
                }
                else
                    Call(pinPad, step);
            }
            // Tags are printed only after every delayed call has finished acting on them.
            later.ForEach(thread => thread.Join());

            foreach (TagsObject.Element element in Enum.GetValues(typeof(TagsObject.Element)))
            {
                if (tags.GetStringValue(element).Length > 0)
                    Console.WriteLine("{0} = {1}", element, tags.GetStringValue(element));
            }
            return 0;
        }

        private static void SetValue(TagsObject tags, string name, string value)
        {
            TagsObject.Element element;
            // TryParse also accepts plain numbers, so 99 parses even when no element has that
            // value. IsDefined rejects such values, which then fall through to the engine
            // properties.
            if (Enum.TryParse(name, out element) && Enum.IsDefined(typeof(TagsObject.Element), element))
            {
                tags.SetStringValue(element, value);
                return;
            }
            PropertyInfo property = typeof(PTxCoreProperties).GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            // An unknown name or a read-only property throws out of Main, so the remaining steps
            // do not run and no tags are printed.
            if (property == null || !property.CanWrite)
                throw new ArgumentException("no element or engine property " + name);
            // The null target is used because the property is static. System.Convert is named in
            // full because Program's own Convert method hides it.
            property.SetValue(null, System.Convert.ChangeType(value, property.PropertyType));
        }

        /// <summary>
        /// Calls the IPINPad method named by "Method:arg:arg", taking the first overload whose
        /// parameters the arguments convert to.
        /// </summary>
        private static void Call(IPINPad pinPad, string step)
        {
            // Splitting on every ':' means no argument can itself contain one.
            string[] parts = step.Split(':');
            string[] arguments = parts.Skip(1).ToArray();
            // Only methods declared on IPINPad itself, with exactly as many parameters as
            // arguments, are tried. Overloads taking an enum come first because Convert rejects an
            // undefined enum name, while a string parameter accepts any text. An argument naming
            // an enum member therefore binds to the enum overload. OrderBy is stable, so the other
            // overloads keep their reflection order.
            foreach (MethodInfo method in typeof(IPINPad).GetMethods().Where(m => m.Name == parts[0] && m.GetParameters().Length == arguments.Length)
                .OrderBy(m => m.GetParameters().Any(x => x.ParameterType.IsEnum) ? 0 : 1))
            {
                object[] values = Convert(arguments, method.GetParameters());
                // A null result means an enum argument named no member, so the next overload is
                // tried.
                if (values == null)
                    continue;
                // Only exceptions thrown by the invoked method are caught and printed. A
                // conversion error from Convert escapes Call and ends the program.
                try
                {
                    object result = method.Invoke(pinPad, values);
                    Console.WriteLine("{0} -> {1}", parts[0], method.ReturnType == typeof(void) ? "done" : result);
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine("{0} !! {1}: {2}", parts[0], e.InnerException.GetType().Name, e.InnerException.Message);
                }
                // The first overload whose arguments convert is the only one called, whether it
                // returned or threw.
                return;
            }
            Console.WriteLine("{0} !! no IPINPad method takes these arguments", parts[0]);
        }

        /// <summary>
        /// Matches arguments to parameters by position, and the caller guarantees equal counts.
        /// Returns null only when an enum argument fails to match.
        /// </summary>
        private static object[] Convert(string[] arguments, ParameterInfo[] parameters)
        {
            object[] values = new object[arguments.Length];
            // Types without their own branch go through ChangeType, which throws instead of
            // returning null on text it cannot convert. No later overload is tried for them.
            for (int i = 0; i < arguments.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                // A string array comes from a comma list, so a,b,c gives three items.
                if (type == typeof(string))
                    values[i] = arguments[i];
                else if (type == typeof(string[]))
                    values[i] = arguments[i].Split(',');
                else if (type.IsEnum)
                {
                    // Only an exact, case-sensitive member name passes. A number such as 1 is not
                    // a name, so it fails and the next overload is tried.
                    if (!Enum.IsDefined(type, arguments[i]))
                        return null;
                    values[i] = Enum.Parse(type, arguments[i]);
                }
                else
                    values[i] = System.Convert.ChangeType(arguments[i], type);
            }
            return values;
        }
    }
}
