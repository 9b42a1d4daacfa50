// Stand-in for the Crestron CRPC library (Crestron.CRPC, Crestron.CRPC.Common, CRPCConnectionHelper):
// the attributes, data and event types the library names, and a connection that routes one JSON-RPC
// 2.0 request at a time to an added object's [CrpcMember] and sends replies and events back out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Crestron.CRPC;

namespace Crestron.SimplSharp
{
#pragma warning disable CS8981 // the name the library calls it by
    public delegate void simplsharpstringcallback(string message);
#pragma warning restore CS8981
}

namespace Crestron.CRPC
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CrpcObjectAttribute : Attribute
    {
        public CrpcObjectAttribute(string id)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public sealed class CrpcMemberAttribute : Attribute
    {
        public readonly string Name;

        public CrpcMemberAttribute(string name)
        {
            Name = name;
        }
    }

    public interface IMediaPlayer
    {
    }

    public interface IMenu
    {
    }
}

namespace Crestron.CRPC.Common
{
    public delegate void CrpcEventHandler<T>(object sender, T args);

    public class MediaPlayerRating
    {
        public int system;
        public int current;
    }

    public class MediaPlayerBusy
    {
        public bool on;
        public int timeoutSec;
    }

    public class MenuBusy
    {
        public bool on;
        public int timeoutSec;
    }

    public class MenuItem
    {
        public string L1;
        public string L2;
        public string URL;
    }

    public class MediaPlayerStatusMsg
    {
    }

    public class MenuStatusMsg
    {
    }

    /// <summary>
    /// The changed properties by name, copied, since the sender clears its own list afterwards.
    /// </summary>
    public class MediaPlayerStateChangedEventArgs : Dictionary<string, object>
    {
        public MediaPlayerStateChangedEventArgs(Dictionary<string, object> changes) : base(changes)
        {
        }
    }

    public class MenuStateChangedEventArgs : Dictionary<string, object>
    {
        public MenuStateChangedEventArgs(Dictionary<string, object> changes) : base(changes)
        {
        }
    }

    public class MediaPlayerStateChangedByBrowseContextEventArgs
    {
    }

    public class MenuStatusMsgEventArgs
    {
        public string message;
        public int timeoutSec;
        public string header;
        public string userInputHint;
        public bool userInputRequired;
        public string[] buttons;
        public bool localExit;

        public MenuStatusMsgEventArgs(string message, int timeoutSec, string header, string userInputHint, bool userInputRequired, string[] buttons, bool localExit)
        {
            this.message = message;
            this.timeoutSec = timeoutSec;
            this.header = header;
            this.userInputHint = userInputHint;
            this.userInputRequired = userInputRequired;
            this.buttons = buttons;
            this.localExit = localExit;
        }
    }

    public class MediaPlayerStatusMsgEventArgs : MenuStatusMsgEventArgs
    {
        public MediaPlayerStatusMsgEventArgs(string message, int timeoutSec, string header, string userInputHint, bool userInputRequired, string[] buttons, bool localExit)
            : base(message, timeoutSec, header, userInputHint, userInputRequired, buttons, localExit)
        {
        }
    }

    public class MenuBusyEventArgs
    {
        public bool on;
        public int timeoutSec;

        public MenuBusyEventArgs(bool on, int timeoutSec)
        {
            this.on = on;
            this.timeoutSec = timeoutSec;
        }
    }

    public class MediaPlayerBusyEventArgs : MenuBusyEventArgs
    {
        public MediaPlayerBusyEventArgs(bool on, int timeoutSec) : base(on, timeoutSec)
        {
        }
    }

    public class MenuClearEventArgs
    {
    }

    public class MenuUpdateEventArgs
    {
        public int item;
        public int count;

        public MenuUpdateEventArgs(int item, int count)
        {
            this.item = item;
            this.count = count;
        }
    }
}

public static class CRPCConnectionHelper
{
    /// <summary>
    /// Routes a request such as {"jsonrpc":"2.0","id":1,"method":"BluOSPlayer-000.Seek","params":[30]}
    /// to the [CrpcMember] named Seek of the object added as BluOSPlayer-000, and sends the reply, and
    /// each [CrpcMember] event of the added objects, out through the callback given to Initialize.
    /// </summary>
    public sealed class CRPCConnection
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();
        private Crestron.SimplSharp.simplsharpstringcallback send;

        public void Initialize(Crestron.SimplSharp.simplsharpstringcallback callback, ushort port, ushort adapter, bool a, bool b)
        {
            send = callback;
        }

        public void AddObject<T>(T target, string name, bool a)
        {
            Add(target, name);
        }

        public void AddChildObject<T>(T target, string name, string parent, bool a)
        {
            Add(target, name);
        }

        private void Add(object target, string name)
        {
            lock (objects)
            {
                objects[name] = target;
            }
            foreach (EventInfo member in target.GetType().GetEvents())
            {
                CrpcMemberAttribute attribute = member.GetCustomAttribute<CrpcMemberAttribute>();
                if (attribute != null)
                {
                    Type forwarder = typeof(EventForwarder<>).MakeGenericType(member.EventHandlerType.GetGenericArguments());
                    object handler = Activator.CreateInstance(forwarder, this, name + "." + attribute.Name);
                    member.AddEventHandler(target, Delegate.CreateDelegate(member.EventHandlerType, handler, "Raise"));
                }
            }
        }

        public void OnJoinData(string data)
        {
            JsonNode id = null;
            JsonNode reply;
            try
            {
                JsonNode request = JsonNode.Parse(data);
                id = request["id"] == null ? null : request["id"].DeepClone();
                reply = Call((string)request["method"], request["params"] as JsonArray ?? new JsonArray());
            }
            catch (JsonException ex)
            {
                reply = Error(-32700, ex.Message);
            }
            catch (Exception ex)
            {
                reply = Error(-32603, (ex.InnerException ?? ex).Message);
            }
            JsonObject message = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
            foreach (KeyValuePair<string, JsonNode> part in (JsonObject)reply)
            {
                message[part.Key] = part.Value == null ? null : part.Value.DeepClone();
            }
            Send(message);
        }

        private JsonNode Call(string method, JsonArray parameters)
        {
            int dot = method.LastIndexOf('.');
            object target = null;
            lock (objects)
            {
                if (dot > 0)
                {
                    objects.TryGetValue(method.Substring(0, dot), out target);
                }
            }
            MemberInfo member = target == null ? null : target.GetType().GetMembers().FirstOrDefault(m =>
                !(m is EventInfo) && m.GetCustomAttribute<CrpcMemberAttribute>() != null && m.GetCustomAttribute<CrpcMemberAttribute>().Name == method.Substring(dot + 1));
            if (member == null)
            {
                return Error(-32601, "Method not found: " + method);
            }
            object result;
            PropertyInfo property = member as PropertyInfo;
            if (property != null)
            {
                if (parameters.Count == 1 && property.CanWrite)
                {
                    property.SetValue(target, parameters[0].Deserialize(property.PropertyType, Options));
                }
                result = property.GetValue(target);
            }
            else
            {
                ParameterInfo[] formal = ((MethodInfo)member).GetParameters();
                if (formal.Length != parameters.Count)
                {
                    return Error(-32602, "Invalid params: " + method + " takes " + formal.Length);
                }
                object[] arguments = new object[formal.Length];
                for (int i = 0; i < formal.Length; i++)
                {
                    arguments[i] = parameters[i] == null ? null : parameters[i].Deserialize(formal[i].ParameterType, Options);
                }
                result = ((MethodInfo)member).Invoke(target, arguments);
            }
            return new JsonObject { ["result"] = JsonSerializer.SerializeToNode(result, Options) };
        }

        private static JsonNode Error(int code, string text)
        {
            return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = text } };
        }

        private void Send(JsonObject message)
        {
            Crestron.SimplSharp.simplsharpstringcallback callback = send;
            if (callback != null)
            {
                callback(message.ToJsonString());
            }
        }

        private sealed class EventForwarder<T>
        {
            private readonly CRPCConnection connection;
            private readonly string method;

            public EventForwarder(CRPCConnection connection, string method)
            {
                this.connection = connection;
                this.method = method;
            }

            public void Raise(object sender, T args)
            {
                connection.Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(args, Options) });
            }
        }
    }
}
