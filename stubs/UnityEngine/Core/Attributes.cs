// Stand-in for the Unity engine: the attributes scripts put on their classes and fields. They
// only mark; RequireComponent is honoured by AddComponent.
using System;

namespace UnityEngine
{
	/// <summary>Base of the inspector drawing attributes.</summary>
	[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
	public abstract class PropertyAttribute : Attribute
	{
		public int order { get; set; }
	}

	/// <summary>A header above the field in the inspector.</summary>
	[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	public class HeaderAttribute : PropertyAttribute
	{
		public readonly string header;

		public HeaderAttribute(string header)
		{
			this.header = header;
		}
	}

	/// <summary>A tooltip for the field in the inspector.</summary>
	[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
	public class TooltipAttribute : PropertyAttribute
	{
		public readonly string tooltip;

		public TooltipAttribute(string tooltip)
		{
			this.tooltip = tooltip;
		}
	}

	/// <summary>Limits a number field to a range in the inspector.</summary>
	[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
	public sealed class RangeAttribute : PropertyAttribute
	{
		public readonly float min;
		public readonly float max;

		public RangeAttribute(float min, float max)
		{
			this.min = min;
			this.max = max;
		}
	}

	/// <summary>Space above the field in the inspector.</summary>
	[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	public class SpaceAttribute : PropertyAttribute
	{
		public readonly float height;

		public SpaceAttribute()
		{
			height = 8f;
		}

		public SpaceAttribute(float height)
		{
			this.height = height;
		}
	}

	/// <summary>A context-menu entry on the field that calls the named method.</summary>
	[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	public class ContextMenuItemAttribute : PropertyAttribute
	{
		public readonly string name;
		public readonly string function;

		public ContextMenuItemAttribute(string name, string function)
		{
			this.name = name;
			this.function = function;
		}
	}

	/// <summary>Serializes a non-public field.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute
	{
	}

	/// <summary>Hides the field (or property) from the inspector; the project also puts it on an enum declaration (GodButton.SocketStates), where it marks only.</summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Enum, Inherited = true, AllowMultiple = false)]
	public sealed class HideInInspector : Attribute
	{
	}

	/// <summary>The components that AddComponent adds first when this one is added.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0;

		public RequireComponent(Type requiredComponent)
		{
			m_Type0 = requiredComponent;
		}
	}

	/// <summary>The script runs in the editor too (marks only; there is no editor).</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute
	{
	}

	/// <summary>Where the component appears in the editor's menu (marks only).</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class AddComponentMenu : Attribute
	{
		public readonly string componentMenu;

		public AddComponentMenu(string menuName)
		{
			componentMenu = menuName;
		}
	}

	/// <summary>The image effect runs before transparent geometry (marks only).</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ImageEffectOpaque : Attribute
	{
	}
}
