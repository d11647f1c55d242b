// Stand-in for SSMS's automation objects (EnvDTE DTE2, Window, Document, TextDocument, Commands, AddIn): a RealProxy
// transparent proxy that implements an EnvDTE interface with just the members the add-in's calls touch.
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace SsmsHost
{
	internal sealed class Automation : RealProxy, IRemotingTypeInfo
	{
		private readonly (string member, Func<object[], object> body)[] _members;

		private Automation(Type type, (string, Func<object[], object>)[] members) : base(type) => _members = members;

		/// <summary>A <typeparamref name="T"/> whose listed members (methods by name, properties as get_Name) run the given
		/// bodies (they get the call's arguments; ref arguments may be set in place); any other member throws.</summary>
		public static T Make<T>(params (string member, Func<object[], object> body)[] members) =>
			(T)new Automation(typeof(T), members).GetTransparentProxy();

		public override IMessage Invoke(IMessage msg)
		{
			var call = (IMethodCallMessage)msg;
			try
			{
				var args = call.Args;
				object result;
				if (call.MethodBase.DeclaringType == typeof(object))
					result = call.MethodBase.Invoke(this, args);
				else
				{
					var body = _members.FirstOrDefault(m => m.member == call.MethodName).body
						?? throw new NotImplementedException($"{GetProxiedType().Name}.{call.MethodName} is not implemented by the host");
					result = body(args);
				}
				return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
			}
			catch (Exception ex)
			{
				return new ReturnMessage(ex, call);
			}
		}

		public string TypeName { get => GetProxiedType().FullName; set { } }

		/// <summary>The automation objects are used through several EnvDTE interfaces (DTE2 as _DTE, Commands as Commands2).</summary>
		public bool CanCastTo(Type fromType, object o) => fromType.IsInterface;
	}
}
