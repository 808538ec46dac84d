/*
 * Wraps the script machine. Evaluate compiles each distinct source text once into a cached block
 * and runs it with the given arguments, while Call invokes a named script function. The cache and
 * machine are static, so every new ScriptHelper replaces them for all instances.
 */
using System.Collections;
using TelnoVik.KZ.Core;
using XMachineLib;

namespace TelnoVik.KZ.User.Helpers
{
    public class ScriptHelper
    {
        private static Hashtable _scriptTable;
        private static IXMachine XMachine { get; set; }

        public ScriptHelper(IScriptService scriptService)
        {
            _scriptTable = new Hashtable();
            XMachine = scriptService.GetXMachine();
        }

        object CreateBlock(string source)
        {
            if (!_scriptTable.ContainsKey(source))
                _scriptTable.Add(source, XMachine.CreateBlock(source));

            return _scriptTable[source];
        }

        public T Evaluate<T>(object code, params object[] args)
        {
            return (T)XMachine.Evaluate(CreateBlock((string)code), args);
        }
        public T Call<T>(string code, params object[] args)
        {
            return (T)XMachine.Call(code, args);
        }

    }
}
