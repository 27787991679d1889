using DalviVio.My.Enums;

namespace DalviVio.My.Data
{
	/// <summary>
	/// Filter operators of the global lists; each literal is the DataTable filter fragment of the
	/// operator, {0} and {1} standing for the filter values.
	/// </summary>
	public enum ComparisonOperators
	{
		[EnumLiteral("= {0}")]
		Equals,
		[EnumLiteral("<> {0}")]
		DoesNotEqual,
		[EnumLiteral("> {0}")]
		GreaterThan,
		[EnumLiteral(">= {0}")]
		GreaterThanOrEquals,
		[EnumLiteral("< {0}")]
		LowerThan,
		[EnumLiteral("<= {0}")]
		LowerThanOrEquals,
		[EnumLiteral("LIKE {0}")]
		Contains,
		[EnumLiteral("LIKE {0}")]
		BeginsWith,
		[EnumLiteral("LIKE {0}")]
		EndsWith,
		[EnumLiteral("IS NULL")]
		IsNull,
		[EnumLiteral("IS NOT NULL")]
		IsNotNull,
		[EnumLiteral("IN ({0})")]
		In,
		[EnumLiteral("NOT IN ({0})")]
		NotIn,
		[EnumLiteral("BETWEEN {0} AND {1}")]
		Between
	}
}
