// Stand-in for the package Spring.Core (not served here): only ExpressionEvaluator.GetValue, which
// Calabash's ExpressionConverter calls. It hands the work on to DynamicExpresso.Core.
using System.Collections;
using System.Text.RegularExpressions;
using DynamicExpresso;

namespace Spring.Expressions
{
    public static class ExpressionEvaluator
    {
        // An index at the start of an operand, such as [0] in "[0] + [1]", indexes the root.
        static readonly Regex rootIndex = new Regex(@"(?<=(^|[^\w\)\]\s])\s*)\[\s*(\d+)\s*\]");

        /// <summary>
        /// Evaluates the expression against root: the root's members are reached by their bare
        /// names, and a leading [n] is the root's n-th item, typed by the value it holds.
        /// </summary>
        public static object GetValue(object root, string expression)
        {
            var interpreter = new Interpreter();
            if (root != null) interpreter.SetVariable("this", root, root.GetType());
            if (root is IList list)
            {
                expression = rootIndex.Replace(expression, m =>
                {
                    var name = "__item" + m.Groups[2].Value;
                    var item = list[int.Parse(m.Groups[2].Value)];
                    interpreter.SetVariable(name, item, item?.GetType() ?? typeof(object));
                    return name;
                });
            }
            return interpreter.Eval(expression);
        }
    }
}
