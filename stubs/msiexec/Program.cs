// Stands in for Windows Installer's custom action host, which these machines don't have. Like the real host it runs
// a DTF custom action through CustomActionProxy.InvokeCustomAction, and it answers the session's calls from a
// property table: msiexec.exe Assembly!Namespace.Class.Method [PROPERTY=VALUE]...
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;

namespace msiexec
{
    public class Program
    {
        private static readonly IntPtr response = Marshal.AllocHGlobal(8 * IntPtr.Size);
        private static readonly Dictionary<int, string[]> records = new Dictionary<int, string[]>();
        private static IDictionary<string, string> properties;
        private static Delegate remotingDelegate;
        private static IntPtr answerText;
        private static int lastHandle = 1;

        public static int Main(string[] args)
        {
            Dictionary<string, string> table = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new char[] { '=' }, 2);
                table[pair[0]] = pair[1];
            }
            return Run(args[0], table);
        }

        // Runs the action on a session whose property table is the given dictionary, prints the table after it and
        // returns the action's result code.
        public static int Run(string action, IDictionary<string, string> table)
        {
            properties = table;
            Assembly dtf = Assembly.Load("Microsoft.Deployment.WindowsInstaller");
            Type delegateType = dtf.GetType("Microsoft.Deployment.WindowsInstaller.MsiRemoteInvoke");
            ParameterExpression id = Expression.Parameter(delegateType.GetMethod("Invoke").GetParameters()[0].ParameterType);
            ParameterExpression request = Expression.Parameter(typeof(IntPtr));
            ParameterExpression responseOut = Expression.Parameter(typeof(IntPtr).MakeByRefType());
            MethodInfo answer = typeof(Program).GetMethod("Answer", BindingFlags.NonPublic | BindingFlags.Static);
            Expression body = Expression.Assign(responseOut, Expression.Call(answer, Expression.Convert(id, typeof(int)), request));
            remotingDelegate = Expression.Lambda(delegateType, body, id, request, responseOut).Compile();

            MethodInfo invoke = dtf.GetType("Microsoft.Deployment.WindowsInstaller.CustomActionProxy").GetMethod("InvokeCustomAction");
            int result = (int)invoke.Invoke(null, new object[] { 1, action, Marshal.GetFunctionPointerForDelegate(remotingDelegate) });

            foreach (KeyValuePair<string, string> property in table)
            {
                Console.WriteLine(property.Key + "=" + property.Value);
            }
            return result;
        }

        // Answers one session call: the request's and the response's fields are (variant type, value) pairs.
        private static IntPtr Answer(int id, IntPtr request)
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
            answerText = text == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(text);
            Marshal.WriteInt32(response, 0, 3);
            Marshal.WriteInt32(response, IntPtr.Size, result);
            Marshal.WriteInt32(response, 2 * IntPtr.Size, text == null ? 1 : 31);
            Marshal.WriteIntPtr(response, 3 * IntPtr.Size, answerText);
            return response;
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
