// Stand-in for the Unity engine: the Android bridge (AndroidJavaObject, AndroidJavaClass,
// AndroidJavaProxy, AndroidJavaRunnable). There is no Java VM here: the Java classes the game
// reaches are C# stand-ins registered with AndroidJavaBridge.DefineClass (the engine's own
// Android and Unity-player classes in AndroidPlatform.cs; SDK stand-ins register theirs).
// A class nobody defined fails as on a device that lacks it (java.lang.ClassNotFoundException).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>A Runnable handed to Java (e.g. Activity.runOnUiThread).</summary>
	public delegate void AndroidJavaRunnable();

	/// <summary>A Java exception surfacing in C#.</summary>
	public sealed class AndroidJavaException : Exception
	{
		public AndroidJavaException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// The C# side of one Java object (or of a class's statics). Override Call/Get, or use
	/// <see cref="AndroidJavaDelegatePeer"/> and fill its tables.
	/// </summary>
	public abstract class AndroidJavaPeer
	{
		/// <summary>The Java class name, e.g. "java.util.ArrayList".</summary>
		public abstract string JavaClassName { get; }

		/// <summary>Calls the Java method; arguments come as the C# caller passed them.</summary>
		public virtual object Call(string methodName, object[] args)
		{
			throw new AndroidJavaException("java.lang.NoSuchMethodError: no method with name='" + methodName + "' in class " + JavaClassName);
		}

		public virtual object Get(string fieldName)
		{
			throw new AndroidJavaException("java.lang.NoSuchFieldError: no field with name='" + fieldName + "' in class " + JavaClassName);
		}

		public override string ToString()
		{
			return JavaClassName + "@" + GetHashCode().ToString("x");
		}
	}

	/// <summary>A peer whose methods and fields are tables of delegates and values.</summary>
	public class AndroidJavaDelegatePeer : AndroidJavaPeer
	{
		readonly string m_ClassName;

		public AndroidJavaDelegatePeer(string className)
		{
			m_ClassName = className;
		}

		public override string JavaClassName
		{
			get { return m_ClassName; }
		}

		/// <summary>Methods by name; each gets the call's arguments.</summary>
		public readonly Dictionary<string, Func<object[], object>> Methods = new Dictionary<string, Func<object[], object>>();

		/// <summary>Field values by name.</summary>
		public readonly Dictionary<string, object> Fields = new Dictionary<string, object>();

		public override object Call(string methodName, object[] args)
		{
			Func<object[], object> m;
			if (Methods.TryGetValue(methodName, out m))
				return m(args ?? new object[0]);
			if (methodName == "toString" && (args == null || args.Length == 0))
				return ToString();
			if (methodName == "hashCode" && (args == null || args.Length == 0))
				return GetHashCode();
			return base.Call(methodName, args);
		}

		public override object Get(string fieldName)
		{
			object v;
			if (Fields.TryGetValue(fieldName, out v))
				return v;
			return base.Get(fieldName);
		}
	}

	/// <summary>The registry of the Java classes that exist here.</summary>
	public static class AndroidJavaBridge
	{
		sealed class ClassDefinition
		{
			public AndroidJavaPeer Statics;
			public Func<object[], AndroidJavaPeer> Constructor;
		}

		static readonly object s_Lock = new object();
		static readonly Dictionary<string, ClassDefinition> s_Classes = new Dictionary<string, ClassDefinition>();

		static AndroidJavaBridge()
		{
			AndroidPlatform.Register();
			// The SDKs' Java side stands in the Plugins assembly, which this one cannot reference: load it by name.
			var sdk = Type.GetType("AndroidSdkJavaClasses, Plugins");
			if (sdk != null)
				sdk.GetMethod("Register").Invoke(null, null);
		}

		/// <summary>
		/// Defines a Java class: its statics (methods/fields reached through AndroidJavaClass) and,
		/// for classes made with new AndroidJavaObject(name, args), a constructor. Replaces an
		/// earlier definition of the same name.
		/// </summary>
		public static void DefineClass(string className, AndroidJavaPeer statics, Func<object[], AndroidJavaPeer> constructor)
		{
			lock (s_Lock)
			{
				ClassDefinition d = new ClassDefinition();
				d.Statics = statics ?? new AndroidJavaDelegatePeer(className);
				d.Constructor = constructor;
				s_Classes[className] = d;
			}
		}

		static ClassDefinition Find(string className)
		{
			ClassDefinition d;
			lock (s_Lock)
			{
				if (className != null && s_Classes.TryGetValue(className.Replace('/', '.'), out d))
					return d;
			}
			throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
		}

		internal static AndroidJavaPeer Statics(string className)
		{
			return Find(className).Statics;
		}

		internal static AndroidJavaPeer Construct(string className, object[] args)
		{
			ClassDefinition d = Find(className);
			if (d.Constructor == null)
				throw new AndroidJavaException("java.lang.NoSuchMethodError: no constructor in class " + className);
			return d.Constructor(args ?? new object[0]);
		}

		/// <summary>Converts what a Java method returned into what the C# caller asked for.</summary>
		public static T Convert<T>(object value)
		{
			return (T)Convert(value, typeof(T));
		}

		public static object Convert(object value, Type type)
		{
			if (value == null)
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type == typeof(object) || type.IsInstanceOfType(value))
			{
				if (type == typeof(AndroidJavaObject) || !(value is AndroidJavaPeer))
					return value;
			}
			if (typeof(AndroidJavaObject).IsAssignableFrom(type))
			{
				AndroidJavaPeer peer = ToPeer(value);
				if (type == typeof(AndroidJavaClass))
					return new AndroidJavaClass(peer);
				return new AndroidJavaObject(peer);
			}
			if (type == typeof(string))
			{
				AndroidJavaObject o = value as AndroidJavaObject;
				if (o != null)
					return o.Call<string>("toString");
				AndroidJavaPeer p = value as AndroidJavaPeer;
				if (p != null)
					return p.Call("toString", new object[0]) as string;
				return value.ToString();
			}
			if (type.IsArray)
			{
				Array source = value as Array;
				if (source == null)
				{
					AndroidJavaObject o = value as AndroidJavaObject;
					if (o != null && o.GetPeer() is ArrayPeer)
						source = ((ArrayPeer)o.GetPeer()).Items;
				}
				if (source != null)
				{
					Type element = type.GetElementType();
					Array result = Array.CreateInstance(element, source.Length);
					for (int i = 0; i < source.Length; i++)
						result.SetValue(Convert(source.GetValue(i), element), i);
					return result;
				}
			}
			if (type.IsPrimitive && value is IConvertible)
				return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
			if (type.IsInstanceOfType(value))
				return value;
			throw new AndroidJavaException("java.lang.ClassCastException: " + value.GetType().Name + " cannot be cast to " + type.Name);
		}

		/// <summary>The Java object behind a value (strings become java.lang.String).</summary>
		public static AndroidJavaPeer ToPeer(object value)
		{
			if (value == null)
				return null;
			AndroidJavaPeer peer = value as AndroidJavaPeer;
			if (peer != null)
				return peer;
			AndroidJavaObject o = value as AndroidJavaObject;
			if (o != null)
				return o.GetPeer();
			AndroidJavaProxy proxy = value as AndroidJavaProxy;
			if (proxy != null)
				return new AndroidJavaProxy.ProxyPeer(proxy);
			AndroidJavaRunnable runnable = value as AndroidJavaRunnable;
			if (runnable != null)
			{
				AndroidJavaDelegatePeer r = new AndroidJavaDelegatePeer("java.lang.Runnable");
				r.Methods["run"] = a =>
				{
					runnable();
					return null;
				};
				return r;
			}
			string s = value as string;
			if (s != null)
				return new JavaStringPeer(s);
			Array a = value as Array;
			if (a != null)
				return new ArrayPeer(a);
			return new BoxedPeer(value);
		}

		/// <summary>A java.lang.String.</summary>
		internal sealed class JavaStringPeer : AndroidJavaPeer
		{
			readonly string m_Value;

			public JavaStringPeer(string value)
			{
				m_Value = value;
			}

			public override string JavaClassName
			{
				get { return "java.lang.String"; }
			}

			public override object Call(string methodName, object[] args)
			{
				switch (methodName)
				{
					case "toString":
						return m_Value;
					case "length":
						return m_Value.Length;
					case "isEmpty":
						return m_Value.Length == 0;
					case "equals":
						return args.Length == 1 && m_Value == Convert<string>(args[0]);
					case "hashCode":
						return m_Value.GetHashCode();
				}
				return base.Call(methodName, args);
			}

			public override string ToString()
			{
				return m_Value;
			}
		}

		/// <summary>A Java array.</summary>
		internal sealed class ArrayPeer : AndroidJavaPeer
		{
			public readonly Array Items;

			public ArrayPeer(Array items)
			{
				Items = items;
			}

			public override string JavaClassName
			{
				get { return "[Ljava.lang.Object;"; }
			}
		}

		/// <summary>A boxed Java value (java.lang.Integer and the like).</summary>
		internal sealed class BoxedPeer : AndroidJavaPeer
		{
			readonly object m_Value;

			public BoxedPeer(object value)
			{
				m_Value = value;
			}

			public override string JavaClassName
			{
				get { return "java.lang." + m_Value.GetType().Name; }
			}

			public override object Call(string methodName, object[] args)
			{
				switch (methodName)
				{
					case "toString":
						return System.Convert.ToString(m_Value, System.Globalization.CultureInfo.InvariantCulture);
					case "intValue":
						return System.Convert.ToInt32(m_Value);
					case "longValue":
						return System.Convert.ToInt64(m_Value);
					case "floatValue":
						return System.Convert.ToSingle(m_Value);
					case "doubleValue":
						return System.Convert.ToDouble(m_Value);
					case "booleanValue":
						return System.Convert.ToBoolean(m_Value);
				}
				return base.Call(methodName, args);
			}
		}
	}

	/// <summary>A reference to a Java object.</summary>
	public class AndroidJavaObject : IDisposable
	{
		internal AndroidJavaPeer m_Peer;
		readonly string m_ClassName;

		/// <summary>Constructs a Java object of the class with the arguments.</summary>
		public AndroidJavaObject(string className, params object[] args)
		{
			m_ClassName = className;
			m_Peer = AndroidJavaBridge.Construct(className, args);
		}

		/// <summary>Wraps an existing Java object.</summary>
		public AndroidJavaObject(AndroidJavaPeer peer)
		{
			if (peer == null)
				throw new ArgumentNullException("peer");
			m_Peer = peer;
			m_ClassName = peer.JavaClassName;
		}

		internal AndroidJavaObject(string className, AndroidJavaPeer statics)
		{
			m_ClassName = className;
			m_Peer = statics;
		}

		/// <summary>The C# stand-in behind this reference.</summary>
		public AndroidJavaPeer GetPeer()
		{
			return m_Peer;
		}

		public void Call(string methodName, params object[] args)
		{
			m_Peer.Call(methodName, args ?? new object[0]);
		}

		public ReturnType Call<ReturnType>(string methodName, params object[] args)
		{
			return AndroidJavaBridge.Convert<ReturnType>(m_Peer.Call(methodName, args ?? new object[0]));
		}

		public void CallStatic(string methodName, params object[] args)
		{
			AndroidJavaBridge.Statics(m_ClassName).Call(methodName, args ?? new object[0]);
		}

		public ReturnType CallStatic<ReturnType>(string methodName, params object[] args)
		{
			return AndroidJavaBridge.Convert<ReturnType>(AndroidJavaBridge.Statics(m_ClassName).Call(methodName, args ?? new object[0]));
		}

		public FieldType GetStatic<FieldType>(string fieldName)
		{
			return AndroidJavaBridge.Convert<FieldType>(AndroidJavaBridge.Statics(m_ClassName).Get(fieldName));
		}

		public virtual void Dispose()
		{
		}

		public override string ToString()
		{
			return m_Peer != null ? m_Peer.ToString() : m_ClassName;
		}
	}

	/// <summary>A reference to a Java class (its static members).</summary>
	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className, AndroidJavaBridge.Statics(className))
		{
		}

		internal AndroidJavaClass(AndroidJavaPeer peer) : base(peer)
		{
		}
	}

	/// <summary>A C# object implementing a Java interface; Java calls reach its methods by name.</summary>
	public class AndroidJavaProxy
	{
		readonly string m_InterfaceName;

		public AndroidJavaProxy(string javaInterface)
		{
			m_InterfaceName = javaInterface;
		}

		/// <summary>
		/// Called by the Java side: finds the C# method of that name taking that many arguments,
		/// converts the arguments to its parameter types and calls it.
		/// </summary>
		public virtual AndroidJavaObject Invoke(string methodName, object[] args)
		{
			if (args == null)
				args = new object[0];
			foreach (MethodInfo m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (m.Name != methodName || m.DeclaringType == typeof(AndroidJavaProxy))
					continue;
				ParameterInfo[] ps = m.GetParameters();
				if (ps.Length != args.Length)
					continue;
				object[] converted = new object[args.Length];
				for (int i = 0; i < args.Length; i++)
					converted[i] = AndroidJavaBridge.Convert(args[i], ps[i].ParameterType);
				object result;
				try
				{
					result = m.Invoke(this, converted);
				}
				catch (TargetInvocationException e)
				{
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
					throw;
				}
				if (result == null || m.ReturnType == typeof(void))
					return null;
				return result as AndroidJavaObject ?? new AndroidJavaObject(AndroidJavaBridge.ToPeer(result));
			}
			throw new AndroidJavaException("java.lang.NoSuchMethodError: No such proxy method: " + GetType().Name + "." + methodName + " with " + args.Length + " arguments");
		}

		/// <summary>The proxy as a Java object, for Java code that keeps it as one.</summary>
		internal sealed class ProxyPeer : AndroidJavaPeer
		{
			public readonly AndroidJavaProxy Proxy;

			public ProxyPeer(AndroidJavaProxy proxy)
			{
				Proxy = proxy;
			}

			public override string JavaClassName
			{
				get { return Proxy.m_InterfaceName; }
			}

			public override object Call(string methodName, object[] args)
			{
				return Proxy.Invoke(methodName, args);
			}
		}
	}
}
