// Stand-in for the host (SIMPL+ on the processor): creates the library's S+ modules, prints every
// S+ delegate they raise and calls their S+ functions and properties from typed lines:
//   new BluOSClient kitchen            create a module under a name
//   kitchen Initialise 0 0 127.0.0.1 0 enGB
//   kitchen DirectVolume 32768         call a function, its text converted to the argument types
//   kitchen SpPlayerName               read a property
// Raised delegates print as "kitchen UpdateDeviceVolume 32767".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Crestron.SimplSharp;
using Zenvatix.SimplSharp.BluOS;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host host = new Host(Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                host.Run(line);
            }
        }
    }

    public sealed class Host
    {
        private readonly Dictionary<string, object> modules = new Dictionary<string, object>();
        private readonly TextWriter output;

        public Host(TextWriter output)
        {
            this.output = output;
        }

        public void Run(string line)
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (words.Length == 3 && words[0] == "new")
                {
                    Create(words[1], words[2]);
                }
                else if (words.Length >= 2 && modules.ContainsKey(words[0]))
                {
                    Call(words[0], modules[words[0]], words[1], words.Length > 2 ? words[2] : "");
                }
                else if (words.Length > 0)
                {
                    output.WriteLine("? new <BluOSClient|BluOSGroup|BluOSInfo> <name>, or <name> <function or property> [arguments]");
                }
            }
            catch (Exception ex)
            {
                output.WriteLine("! " + (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>
        /// Creates the module and wires each of its S+ delegates to a printed line.
        /// </summary>
        private void Create(string type, string name)
        {
            object module = Activator.CreateInstance(typeof(BluOSClient).Assembly.GetType("Zenvatix.SimplSharp.BluOS." + type, true));
            foreach (PropertyInfo property in module.GetType().GetProperties().Where(p => typeof(Delegate).IsAssignableFrom(p.PropertyType)))
            {
                ParameterExpression[] parameters = property.PropertyType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                Expression print = Expression.Call(Expression.Constant(this), typeof(Host).GetMethod("Print", BindingFlags.NonPublic | BindingFlags.Instance),
                    Expression.Constant(name + " " + property.Name),
                    Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
                property.SetValue(module, Expression.Lambda(property.PropertyType, print, parameters).Compile());
            }
            modules[name] = module;
        }

        private void Print(string prefix, object[] values)
        {
            output.WriteLine(string.Join(" ", new object[] { prefix }.Concat(values)));
        }

        /// <summary>
        /// Calls the function of that name, the last argument taking the rest of the line, or reads the
        /// property of that name; prints what comes back.
        /// </summary>
        private void Call(string name, object module, string member, string text)
        {
            int count = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            MethodInfo method = module.GetType().GetMethods().Where(m => m.Name == member && m.GetParameters().Length <= count)
                .OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
            object result;
            if (method != null)
            {
                ParameterInfo[] parameters = method.GetParameters();
                string[] words = parameters.Length == 0 ? new string[0] : text.Split(' ', parameters.Length, StringSplitOptions.RemoveEmptyEntries);
                object[] arguments = parameters.Select((p, i) => p.ParameterType == typeof(SimplSharpString) ? new SimplSharpString(words[i]) : Convert.ChangeType(words[i], p.ParameterType)).ToArray();
                result = method.Invoke(module, arguments);
                if (method.ReturnType == typeof(void))
                {
                    return;
                }
            }
            else
            {
                PropertyInfo property = module.GetType().GetProperty(member);
                if (property == null)
                {
                    output.WriteLine("? {0} has no function or property {1}", name, member);
                    return;
                }
                result = property.GetValue(module);
            }
            Print(name + " " + member, new[] { result });
        }
    }
}
