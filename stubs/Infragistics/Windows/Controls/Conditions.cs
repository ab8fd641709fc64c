// Stand-in for the Infragistics WPF control set: filter conditions (Infragistics.Windows.Controls).
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Infragistics.Windows.Controls
{
    public enum ComparisonOperator
    {
        GreaterThanOrEqualTo,
        LessThanOrEqualTo,
        Contains,
    }

    public enum LogicalOperator
    {
        And,
        Or,
    }

    /// <summary>A test that a value either passes or fails.</summary>
    public interface ICondition
    {
        bool IsMatch(object value);
    }

    /// <summary>Compares a value with an operand.</summary>
    public class ComparisonCondition : ICondition
    {
        public ComparisonCondition(ComparisonOperator op, object operand)
        {
            Operator = op;
            Value = operand;
        }

        internal ComparisonOperator Operator { get; }

        internal object Value { get; }

        public bool IsMatch(object value)
        {
            return Compare(value, Operator, Value);
        }

        /// <summary>
        /// Contains matches text without regard to case; the ordering operators convert the operand
        /// to the value's type first, and a null on either side never matches.
        /// </summary>
        internal static bool Compare(object value, ComparisonOperator op, object operand)
        {
            if (value == null || operand == null)
                return false;
            if (op == ComparisonOperator.Contains)
                return Convert.ToString(value, CultureInfo.CurrentCulture)
                    .IndexOf(Convert.ToString(operand, CultureInfo.CurrentCulture), StringComparison.CurrentCultureIgnoreCase) >= 0;

            int result;
            try
            {
                result = CompareOrdered(value, operand);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is ArgumentException || e is OverflowException)
            {
                return false;
            }
            return op == ComparisonOperator.GreaterThanOrEqualTo ? result >= 0 : result <= 0;
        }

        private static int CompareOrdered(object value, object operand)
        {
            if (value is DateTimeOffset offset)
            {
                var other = operand is DateTime dt ? new DateTimeOffset(dt) : (DateTimeOffset)operand;
                return offset.CompareTo(other);
            }
            if (value is DateTime date && operand is DateTimeOffset otherOffset)
                return new DateTimeOffset(date).CompareTo(otherOffset);
            if (value is IComparable comparable)
            {
                object converted = value.GetType().IsInstanceOfType(operand)
                    ? operand
                    : Convert.ChangeType(operand, value.GetType(), CultureInfo.CurrentCulture);
                return comparable.CompareTo(converted);
            }
            return string.Compare(value.ToString(), operand.ToString(), StringComparison.CurrentCulture);
        }
    }

    /// <summary>Conditions that a value must all pass; an empty group matches everything.</summary>
    public class ConditionGroup : Collection<ICondition>, ICondition
    {
        public bool IsMatch(object value)
        {
            return this.All(c => c.IsMatch(value));
        }
    }
}
