/*
 * Holds one named, directed value whose type is limited to string, double, DateTime or
 * ContextFileReference. The Type setter enforces that limit, and HasValue tests Value against the
 * current Type. The parameterless constructor starts as an empty string value, which counts as no
 * value.
 */
using System;

namespace DalviVio.My.Data
{
	public class ContextParameter
	{
		public enum Directions
		{
			In,
			InOut,
			Out
		}

		private Type type;

		public String Name { get; set; }

		public Type Type
		{
			get { return type; }
			set
			{
				// The check compares full type names, so only these four types pass. For example,
				// typeof(int) gives "System.Int32" and throws.
				if (value.ToString().Equals("System.String") || value.ToString().Equals("System.Double") || value.ToString().Equals("System.DateTime") || value.ToString().Equals("DalviVio.My.Data.ContextFileReference"))
				{
					type = value;
				}
				else
				{
					throw new ArgumentException("The Type can only be System.Double, System.DateTime, System.String or ContextFileReference");
				}
			}
		}

		public Directions Direction { get; set; }

		public object Value { get; set; }

		public bool HasValue { get { return CheckNullValue(); } }


		public ContextParameter()
		{
			Type = typeof(String);
			Value = "";
		}


		/// <summary>
		/// Value stays null here, so HasValue is false until a value is assigned.
		/// </summary>
		public ContextParameter(Type type)
		{
			Type = type;
		}


		public ContextParameter(Type type, object value)
		{
			Type = type;
			Value = value;
		}


		public ContextParameter(Type type, object value, String name, Directions direction)
		{
			Type = type;
			Value = value;
			Name = name;
			Direction = direction;
		}


		/// <summary>
		/// Double and DateTime accept either the native type or a string that parses. For example,
		/// "3.5" under Double counts as a value. Any type outside the four returns false.
		/// </summary>
		private bool CheckNullValue()
		{
			if (Type == typeof(Double))
			{
				return (Value != null) && (Value is Double || Double.TryParse(Value.ToString(), out _));
			}

			if (Type == typeof(DateTime))
			{
				// A date stored as a parsable string also counts as having a value.
				return (Value != null) && (Value is DateTime || DateTime.TryParse(Value.ToString(), out _));
			}

			if (Type == typeof(String))
			{
				return !String.IsNullOrEmpty((string)Value);
			}

			if (Type == typeof(ContextFileReference))
			{
				return !String.IsNullOrEmpty(((ContextFileReference)Value)?.Path);
			}

			return false;
		}
	}
}
