// Stands in for Windows Installer's custom action host: runs a DTF custom action through CustomActionProxy, answering
// the session's calls from a property table. Start: msiexec.exe Assembly!Namespace.Class.Method [PROPERTY=VALUE]...
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace msiexec
{
    public class Program
    {
        private static readonly IntPtr responseBuffer = Marshal.AllocHGlobal(8 * IntPtr.Size);
        private static readonly Dictionary<int, string[]> records = new Dictionary<int, string[]>();
        private static IDictionary<string, string> properties;
        private static Delegate remotingDelegate;
        private static IntPtr answerText;
        private static int lastHandle = 1;

        public static int Main(string[] args)
        {
            return Run(args[0], args.Skip(1).Select(pair => pair.Split(new char[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]));
        }

        // Runs the action on a session whose property table is the dictionary, prints the table and returns the result.
        public static int Run(string action, IDictionary<string, string> table)
        {
            properties = table;
            Assembly dtf = Assembly.Load("Microsoft.Deployment.WindowsInstaller");
            Type delegateType = dtf.GetType("Microsoft.Deployment.WindowsInstaller.MsiRemoteInvoke");
            remotingDelegate = Delegate.CreateDelegate(delegateType, typeof(Program).GetMethod("Answer", BindingFlags.NonPublic | BindingFlags.Static));

            MethodInfo invoke = dtf.GetType("Microsoft.Deployment.WindowsInstaller.CustomActionProxy").GetMethod("InvokeCustomAction");
            int result = (int)invoke.Invoke(null, new object[] { 1, action, Marshal.GetFunctionPointerForDelegate(remotingDelegate) });

            foreach (KeyValuePair<string, string> property in table)
            {
                Console.WriteLine(property.Key + "=" + property.Value);
            }
            return result;
        }

        // Answers one session call: the request's and the response's fields are (variant type, value) pairs.
        private static void Answer(int id, IntPtr request, out IntPtr response)
        {
            int result = 0;
            string text = null;
            switch (id)
            {
                case 1: // MsiCloseHandle(handle)
                    records.Remove(Int(request, 0));
                    break;
                case 2: // MsiCreateRecord(fieldCount)
                    result = ++lastHandle;
                    records[result] = new string[Int(request, 0) + 1];
                    break;
                case 18: // MsiGetProperty(session, name)
                    properties.TryGetValue(Text(request, 1), out text);
                    text = text ?? "";
                    break;
                case 22: // MsiProcessMessage(session, messageType, record)
                    Console.WriteLine(records[Int(request, 2)][0]);
                    break;
                case 25: // MsiRecordGetFieldCount(record)
                    result = records[Int(request, 0)].Length - 1;
                    break;
                case 32: // MsiRecordSetString(record, field, text)
                    records[Int(request, 0)][Int(request, 1)] = Text(request, 2);
                    break;
                case 39: // MsiSetProperty(session, name, value)
                    properties[Text(request, 1)] = Text(request, 2);
                    break;
            }
            // MsiGetMode (17) and any other call answer 0.
            Marshal.FreeHGlobal(answerText);
            answerText = Marshal.StringToHGlobalUni(text);
            Marshal.WriteInt32(responseBuffer, 0, 3);
            Marshal.WriteInt32(responseBuffer, IntPtr.Size, result);
            Marshal.WriteInt32(responseBuffer, 2 * IntPtr.Size, 31);
            Marshal.WriteIntPtr(responseBuffer, 3 * IntPtr.Size, answerText);
            response = responseBuffer;
        }

        private static int Int(IntPtr buffer, int field)
        {
            return Marshal.ReadInt32(buffer, (2 * field + 1) * IntPtr.Size);
        }

        private static string Text(IntPtr buffer, int field)
        {
            return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, (2 * field + 1) * IntPtr.Size));
        }
    }
}
