/*
 * Arithmetic, comparison and enum-edit operation kinds; each arithmetic flag is 1 << its operation
 * value, so Divide at 4 becomes 16.
 */
using UnityEngine;

namespace Elnevel
{
	public enum MathArithmeticOperation
	{
		Equal,
		Add,
		Subtract,
		Multiply,
		Divide
	}

	public enum MathArithmeticOperationFlags
	{
		None			= 0,
		Equal			= 1 << 0,
		Add				= 1 << 1,
		Subtract		= 1 << 2,
		Multiply		= 1 << 3,
		Divide			= 1 << 4
	}

	public enum MathCompareOperation
	{
		Equal,
		EqualOrGreaterThan,
		GreaterThan,
		EqualOrLesserThan,
		LesserThan
	}

	public enum MathEnumOperationFlags
	{
		None			= 0,
		Equal			= 1 << 0,
		Add				= 1 << 1,
		Remove			= 1 << 2
	}
}
