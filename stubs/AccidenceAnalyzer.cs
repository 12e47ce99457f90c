// 替身：代替平台的表达式分析器；解析与运算交给 NuGet 包 NCalc，
// 变量通过 OnAccidenceAnalysis 取值，函数通过 OnCallBack 计算。
using System;
using NCalc;

namespace Zenrolor
{
    public enum OperandType
    {
        VARIABLE,
        DOUBLE
    }

    public class Operand
    {
        public OperandType Type { get; set; }
        public object Value { get; set; }
    }

    public class AccidenceAnalyzer
    {
        public delegate bool AccidenceAnalysis(ref Operand opd);

        public delegate object CallBack(string funcName, object[] param, ref bool isOk);

        public event AccidenceAnalysis OnAccidenceAnalysis;

        public event CallBack OnCallBack;

        private Expression _expression;

        public bool Parse(string text)
        {
            _expression = new Expression(text);
            return !_expression.HasErrors();
        }

        public object Evaluate(ref bool isOk)
        {
            Attach(_expression);
            try
            {
                object result = _expression.Evaluate();
                isOk = true;
                return result;
            }
            catch (Exception)
            {
                isOk = false;
                return null;
            }
        }

        private void Attach(Expression expression)
        {
            expression.EvaluateParameter += (name, args) =>
            {
                Operand opd = new Operand { Type = OperandType.VARIABLE, Value = name };
                if (OnAccidenceAnalysis != null) OnAccidenceAnalysis(ref opd);
                args.Result = opd.Type == OperandType.DOUBLE ? Convert.ToDouble(opd.Value) : opd.Value;
            };
            expression.EvaluateFunction += (name, args) =>
            {
                object[] param = new object[args.Parameters.Count];
                for (int i = 0; i < param.Length; i++)
                {
                    Expression p = new Expression(args.Parameters[i], null, args.Context, null, null);
                    Attach(p);
                    param[i] = p.Evaluate();
                }
                bool ok = false;
                object result = OnCallBack != null ? OnCallBack(name, param, ref ok) : null;
                if (!ok) throw new ArgumentException(name);
                args.Result = result;
            };
        }
    }
}
