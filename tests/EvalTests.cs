/*
 * xUnit tests that compile small code bodies through Eval, using the shipped templates or one
 * built here, then check results, error texts and side effects. A single entry compiles in its
 * constructor and reports through isInit and errString. Batch entries register under keys in a
 * shared EvalTemplate and compile together through CompileTotalInstance. Each batch Eval is then
 * given the compiled object and method infos before it is run. Two tests write into the config
 * folder beside the library, and the last tests cover the reference-matching regexes and help
 * texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Hydro.CodeProvider;
using Hydro.CommonBase;
using Xunit;

namespace Hydro.CodeProvider.Tests
{
    public class EvalTests
    {
        /// <summary>
        /// Builds a custom template by appending a CoustomEval.myLib class to CommonUse, with
        /// myMethod's parameter list and return type taken from the arguments and a {0} line where
        /// the body goes.
        /// </summary>
        private static string CallerTemplate(string parameters, string returnType)
        {
            return EvalTemplate.CommonUse + @"
namespace CoustomEval
{
    public class myLib
    {
        public " + returnType + " myMethod(" + parameters + @")
        {
{0}
        }
    }
}";
        }

        [Fact]
        public void Formula_ReturnsTheValueOfItsCode_EvenWithAWarning()
        {
            // The unused local only draws a compiler warning, which must not block loading; 1.5 +
            // 2 gives 3.5.
            var eval = new Eval("double unused = 1;\nreturn paramArray[0] + patternArray[0][1];", EvalTemplate.TempCode_express);
            Assert.True(eval.isInit, eval.errString);
            Assert.Equal(3.5, eval.getResult(new List<double> { 1.5 }, new List<double[]> { new double[] { 0, 2 } }));
        }

        /// <summary>
        /// The import line names a DLL that the test expects to be looked up in the config folder,
        /// and the using lines must reach the compile, since the body needs both namespaces.
        /// </summary>
        private const string HeaderLines = "import System.Numerics.dll\nusing System.Text.RegularExpressions;\nusing System.Numerics;\n";
        /// <summary>
        /// The regex matches the digit and 2 to the 10th is 1024, so a successful compile yields
        /// 1024.0.
        /// </summary>
        private const string HeaderBody = "return Regex.IsMatch(\"a1\", \"[0-9]\") ? (double)BigInteger.Pow(2, 10) : 0;";

        private static void CopyNumericsToConfig()
        {
            Directory.CreateDirectory(GlobalPath.configPath);
            // Overwriting lets repeated runs copy the file again without failing on an existing
            // copy.
            File.Copy(typeof(BigInteger).Assembly.Location, GlobalPath.configPath + "System.Numerics.dll", true);
        }

        [Fact]
        public void HeaderLines_ReachTheCompile()
        {
            CopyNumericsToConfig();
            var eval = new Eval(HeaderLines + HeaderBody, EvalTemplate.TempCode_express);
            Assert.True(eval.isInit, eval.errString);
            Assert.Equal(1024.0, eval.getResult(new List<double>()));
            // An import of a DLL that is absent from the config folder must fail, with the full
            // expected path in the error text.
            var missing = new Eval("import Missing.dll\nreturn 1;", EvalTemplate.TempCode_express);
            Assert.False(missing.isInit);
            Assert.Contains(GlobalPath.configPath + "Missing.dll", missing.errString);
        }

        [Fact]
        public void HeaderLines_ReachTheBatchCompile()
        {
            CopyNumericsToConfig();
            var template = new EvalTemplate();
            // Both entries share one template under distinct keys, so the header lines of each
            // must survive the combined compile.
            var first = new Eval(HeaderLines + HeaderBody, EvalTemplate.TempCode_expressCommon, template, "a");
            new Eval(HeaderLines + "return 1;", EvalTemplate.TempCode_expressCommon, template, "b");
            var result = Assert.IsType<EvalResult>(Eval.CompileTotalInstance(template));
            // The two Set calls hand the shared compiled object and method infos to this entry
            // before getResult is called.
            first.SetTmp(result.obj);
            first.SetMethodInfo(result.infos);
            Assert.Equal(1024.0, first.getResult(new List<double>()));
        }

        [Fact]
        public void Formula_ThatDoesNotCompile_GivesErrorsAndSource()
        {
            var eval = new Eval("return x;", EvalTemplate.TempCode_express);
            Assert.False(eval.isInit);
            // The error text must split into exactly two parts: compiler messages first, then the
            // full generated source with the template's namespace.
            string[] parts = eval.errString.Split(new[] { "<=====>" }, StringSplitOptions.None);
            Assert.Equal(2, parts.Length);
            Assert.Contains("error", parts[0]);
            Assert.Contains("return x;", parts[1]);
            Assert.Contains("namespace CoustomEval", parts[1]);
        }

        [Fact]
        public void Formula_ThatFailsWhileRunning_Throws()
        {
            var eval = new Eval("return paramArray[5];", EvalTemplate.TempCode_express);
            Assert.True(eval.isInit, eval.errString);
            // Index 5 of a one-element list fails at run time, and Assert.Throws requires the
            // exact Exception type with this message.
            var e = Assert.Throws<Exception>(() => eval.getResult(new List<double> { 1 }));
            Assert.Equal("表达式错误", e.Message);
        }

        [Fact]
        public void PreTool_ReturnsItsValueAndSetsTheParams()
        {
            // The pre-tool body receives wParam, and because WdnmoParam is a class the caller sees
            // the field it writes.
            var eval = new Eval("wParam.ErrorMessage = \"seen\";\nreturn 2.0;", EvalTemplate.TempCode_preTool);
            Assert.True(eval.isInit, eval.errString);
            var wParam = new WdnmoParam();
            Assert.Equal(2.0, eval.ChangeParam(new LogicModelParams(), wParam, new GeneticParams(), new calcParam()));
            Assert.Equal("seen", wParam.ErrorMessage);
        }

        [Fact]
        public void PreTool_Fault_IsReportedInErrorMessage()
        {
            var eval = new Eval("throw new Exception(\"boom\");", EvalTemplate.TempCode_preTool);
            Assert.True(eval.isInit, eval.errString);
            var wParam = new WdnmoParam();
            // A fault inside the body yields -1 and a prefixed message in wParam, while the null
            // arguments go unused by this body.
            Assert.Equal(-1, eval.ChangeParam(null, wParam, null, null));
            Assert.StartsWith("执行预处理插件[myMethod]时报错：", wParam.ErrorMessage);
        }

        [Fact]
        public void Set_PicksTheNodesItsCodeSelects()
        {
            // The body walks map_node and keeps only nodes whose type is JUNCTION, so of J1 and T1
            // only J1 is returned.
            string code = @"var re = new dict<string,dict>();
foreach (var m in map_node)
    if (m.Value[""type""] as string == ""JUNCTION"")
        re.Add(m.Key, m.Value);
return re;";
            var eval = new Eval(code, EvalTemplate.TempCode_Set);
            Assert.True(eval.isInit, eval.errString);
            var nodes = new dict<string, dict>();
            nodes["J1"] = new dict { { "type", "JUNCTION" } };
            nodes["T1"] = new dict { { "type", "TANK" } };
            var re = Assert.IsType<dict<string, dict>>(eval.getResult(nodes, new dict<string, dict>()));
            Assert.Equal(new[] { "J1" }, re.Keys.ToArray());
        }

        [Fact]
        public void CallersTemplate_ReturnsTheObjectOfItsCode()
        {
            string template = CallerTemplate("Dictionary<string, Dictionary<string, double>> d", "object");
            // With an object return type the result arrives boxed: 1.5 times 2 gives 3.0.
            var eval = new Eval("return d[\"a\"][\"x\"] * 2;", template);
            Assert.True(eval.isInit, eval.errString);
            var param = new Dictionary<string, Dictionary<string, double>> { { "a", new Dictionary<string, double> { { "x", 1.5 } } } };
            Assert.Equal(3.0, eval.getResult(param));
        }

        [Fact]
        public void Batch_CompilesOneAssemblyAndEachEntryGivesItsOwnResult()
        {
            var template = new EvalTemplate();
            // The text after the ====} line declares a helper method Twice that the formula calls,
            // so an input of 2.5 gives 5.0.
            var formula = new Eval("return Twice(paramArray[0]);\n====}\n        private double Twice(double v) { return 2 * v; }", EvalTemplate.TempCode_expressCommon, template, "公式");
            var preTool = new Eval("wParam.ErrorMessage = \"pre\";\nreturn 7;", EvalTemplate.TempCode_preToolCommon, template, "预处理");
            var result = Assert.IsType<EvalResult>(Eval.CompileTotalInstance(template));
            // One method info per registered entry gives a count of 2.
            Assert.Equal(2, result.infos.Count);
            foreach (var eval in new[] { formula, preTool })
            {
                eval.SetTmp(result.obj);
                eval.SetMethodInfo(result.infos);
            }
            Assert.Equal(5.0, formula.getResult(new List<double> { 2.5 }));
            var wParam = new WdnmoParam();
            Assert.Equal(7.0, preTool.ChangeParam(null, wParam, null, null));
            Assert.Equal("pre", wParam.ErrorMessage);
            template.Clear();
            Assert.Equal(0, template.Count);
        }

        [Fact]
        public void Batch_WithAnEntryThatDoesNotCompile_ReturnsTheErrors()
        {
            var template = new EvalTemplate();
            new Eval("return 1;", EvalTemplate.TempCode_expressCommon, template, "a");
            new Eval("return y;", EvalTemplate.TempCode_expressCommon, template, "b");
            // A single failing entry makes the batch compile return an error string instead of an
            // EvalResult.
            var error = Assert.IsType<string>(Eval.CompileTotalInstance(template));
            Assert.Contains("<=====>", error);
        }

        [Fact]
        public void CheckMethod_TellsADoubleFromOtherResultsAndFaults()
        {
            string template = CallerTemplate("double[] values", "object");
            // checkMethod returns null for a double result, a fixed message for another result
            // type, and a different message for a fault.
            Assert.Null(new Eval("return 1.0;", template).checkMethod());
            Assert.Equal("函数值的返回类型错误", new Eval("return \"1\";", template).checkMethod());
            string fault = new Eval("throw new Exception(\"boom\");", template).checkMethod();
            Assert.NotNull(fault);
            Assert.NotEqual("函数值的返回类型错误", fault);
        }

        [Fact]
        public void GetMyFuncRegex_MatchesOnlyThatNameLiterally()
        {
            // The name's dot and parentheses must match literally, and the pipes inside the braces
            // are optional.
            Regex reg = EvalTemplate.GetMyFuncRegex("a.b(1)");
            Assert.Matches(reg, "{a.b(1)}");
            Assert.Matches(reg, "{|a.b(1)|}");
            // Group 3 holds the bracketed index following the name.
            Assert.Equal("[3]", reg.Match("x+{a.b(1)[3]}").Groups[3].Value);
            Assert.DoesNotMatch(reg, "{axb(1)}");
            Assert.DoesNotMatch(reg, "{a.b(1)c}");
        }

        [Fact]
        public void FuncRegex_FindsEveryReferenceWithItsIndex()
        {
            // Group 1 holds the name and group 4 the index inside the brackets; empty or absent
            // brackets give an empty index, and names may contain # and non-ASCII letters.
            var found = EvalTemplate.FuncRegex.Matches("{a}+{b#1[-1]}*{|c|}-{d[2]}/{e[]}").Cast<Match>()
                .Select(m => m.Groups[1].Value + ":" + m.Groups[4].Value).ToArray();
            Assert.Equal(new[] { "a:", "b#1:-1", "c:", "d:2", "e:" }, found);
            Assert.Matches(EvalTemplate.FuncRegexString, "流量#1");
            Assert.DoesNotMatch(EvalTemplate.FuncRegexString, "a b");
            Assert.DoesNotMatch(EvalTemplate.FuncRegexString, "a[1");
        }

        [Fact]
        public void HelpTexts_HoldTheTemplates()
        {
            // Each help text must embed its template or describe dict.
            Assert.Contains(EvalTemplate.TempCode_express, EvalTemplate.helpText_Function);
            Assert.Contains(EvalTemplate.TempCode_preTool, EvalTemplate.helpText_Model);
            Assert.Contains("dict：字典类对象", EvalTemplate.helpText_Set);
        }
    }
}
