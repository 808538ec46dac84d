// The host's part: loads the host stand-in from a state file, creates UserClass and calls one of
// its public methods by name, as the host's scripts do.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text;
using TelnoVik.KZ.Core.MyFormulator;
using TelnoVik.KZ.Core.Reporting;
using TelnoVik.KZ.Data;
using TelnoVik.KZ.User;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: KzUserExample STATE.xml METHOD [ARG...]");
            return 2;
        }
        var callArgs = args.Skip(2).ToArray();
        var method = typeof(UserClass).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == args[1] && m.GetParameters().Length == callArgs.Length);
        if (method == null)
        {
            Console.Error.WriteLine("no public method {0} with {1} parameters", args[1], callArgs.Length);
            return 2;
        }
        try
        {
            var user = new UserClass(new KzApp(args[0]));
            var values = method.GetParameters().Select((p, i) => Convert(p.ParameterType, callArgs[i])).ToArray();
            Print(method.Invoke(method.IsStatic ? null : user, values));
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e is TargetInvocationException ? e.InnerException : e);
            return 1;
        }
    }

    static object Convert(Type type, string arg)
    {
        if (type == typeof(int))
            return int.Parse(arg);
        if (type == typeof(object))
        {
            // A print table of the host's scripts: its column FIO holds the text at row 0, in DOS text.
            var table = new PrnTable();
            table.Add("FIO", ScriptService.ToDos(arg));
            return table;
        }
        return arg;
    }

    static void Print(object result)
    {
        if (result == null)
            Console.WriteLine("null");
        else if (result is ArrayList)
            foreach (var item in (ArrayList)result)
                Console.WriteLine(item is string ? item : string.Join("; ", item.GetType().GetProperties()
                    .Select(p => p.Name + "=" + p.GetValue(item))));
        else
            Console.WriteLine(result);
    }
}
