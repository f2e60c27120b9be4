// Stand-in for the EvalExp expression evaluator: `CODE:=number` lines assign, other lines are formulas evaluated by CodingSeb.ExpressionEvaluator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using CodingSeb.ExpressionEvaluator;

namespace EvalExp
{
    public class Expression
    {
        // Assigned codes, kept between expressions until one is created fresh.
        static readonly Dictionary<string, object> s_Variables = new Dictionary<string, object>();
        static readonly object s_Lock = new object();
        static readonly Regex s_Assign = new Regex(@"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*:=(.*)$", RegexOptions.Singleline);

        readonly string m_Text;
        readonly string m_Code;   // set for an assignment line
        readonly string m_Body;   // the formula (or the assigned value's text)

        public List<string> Errors { get; } = new List<string>();

        public Expression(string text, bool fresh, bool third)
        {
            m_Text = text ?? "";
            if (fresh)
                lock (s_Lock) s_Variables.Clear();

            Match m = s_Assign.Match(m_Text);
            if (m.Success)
            {
                m_Code = m.Groups[1].Value;
                m_Body = m.Groups[2].Value;
            }
            else
                m_Body = m_Text;

            if (m_Body.Trim().Length == 0)
                Errors.Add("Empty expression: '" + m_Text + "'");
        }

        /// <summary>The formula's value as a double (an assignment returns the assigned value); null with Errors filled on failure.</summary>
        public object Eval()
        {
            if (Errors.Count > 0) return null;
            try
            {
                double value;
                lock (s_Lock)
                {
                    var evaluator = new ExpressionEvaluator(new Dictionary<string, object>(s_Variables))
                    {
                        OptionForceIntegerNumbersEvaluationsAsDoubleByDefault = true,
                        OptionVariableAssignationActive = false,
                        CultureInfoForNumberParsing = (CultureInfo)CultureInfo.InvariantCulture.Clone(),
                    };
                    object result = evaluator.Evaluate(m_Body);
                    if (result == null || result is string || result is bool || result is char || !(result is IConvertible))
                        throw new FormatException("Not a number: " + (result ?? "null"));
                    value = Convert.ToDouble(result, CultureInfo.InvariantCulture);
                    if (m_Code != null) s_Variables[m_Code] = value;
                }
                return value;
            }
            catch (Exception ex)
            {
                Errors.Add(ex.Message);
                return null;
            }
        }
    }
}
