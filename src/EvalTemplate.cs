/*
 * Builds the source text for the runtime-compiled myLib class. Add_code fills a per-method
 * template with a running index, an XML summary and a body, then re-indents and stores it.
 * Get_code wraps all stored methods in TempCode_Total. The static regexes find variable references
 * such as {name} or {name[-1]} in formulas. The templates fix the class name and method signatures
 * that Eval looks up.
 */
using System;
using System.Collections.Generic;
using System.Linq;                       
using System.CodeDom.Compiler;   
using System.Text.RegularExpressions; 
namespace Hydro.CodeProvider
{     
    public class EvalTemplate
    {
        public static Regex GetMyFuncRegex(string funcName)
        {
            // Escaping makes the name match literally. Groups capture an opening brace with an
            // optional pipe, the name, an optional digits-only index, and a closing optional pipe
            // and brace, so a.b finds {a.b} and {|a.b[3]|}.
            string escapedName = get转义String(funcName);
            return new Regex(@"(\{\|?)(" + escapedName + @")(\[[0-9]+\]|)(\|?\})"); 
        }

        public static string get转义String(string funcName)
        {
            string escaped = funcName;
            string need_char = @"\*.?+$^[](){}|/";
            for (int i = 0; i < need_char.Length; i++)
            {
                // The backslash is first in the list, so backslashes added for later characters
                // are not escaped again; a.b becomes a\.b.
                escaped = escaped.Replace(need_char[i].ToString(), @"\" + need_char[i].ToString());
            }
            return escaped;
        }
      

        /// <summary>
        /// Also the index that the next Add_code call substitutes for {1}.
        /// </summary>
        public int Count   //表达式包含的函数个数
        {
            get
            {
                return this.codes_Total.Count;
            }  
        }

        private List<string> codes_Total = new List<string>();
        internal List<string> heads = new List<string>();
 
        public EvalTemplate()
        {

        }
        public void Add_code(string code,string TempCode,string DisplayName)
        {    
            // {0} takes the body, {1} the running index used in the TMethod name, and {2} an XML
            // summary built from DisplayName; the body goes in last, so its own "{1}" and "{2}" stay.
            string code_Total = TempCode.Replace("{1}", codes_Total.Count.ToString()).Replace("{2}", "        /// <summary>        \r\n        /// "+ DisplayName + "        \r\n        /// </summary>").Replace("{0}", code);
            string[] lines = code_Total.Replace("\r\n","\n").Split('\n');
            // With TempCode_expressCommon or TempCode_preToolCommon and a single-line DisplayName,
            // index 6 is the first body line, after an empty line, three summary lines, the
            // signature and the brace. Body lines get 12 spaces until one reading ====}. That line
            // becomes the closing brace, the template's last brace is blanked, and later lines
            // stay unindented at class level. Without the marker, the template's brace closes the
            // method.
            for (int i = 6; i < lines.Length - 1; i++)
            {
                if (lines[i].Trim() == "====}")   //结束
                {
                    lines[i] = "        }";
                    lines[lines.Length - 1] = "";
                    break;
                }  
                else
                {
                    lines[i] = "            "+lines[i];
                }
            }
            code_Total = string.Join("\r\n", lines);
            codes_Total.Add(code_Total);   
        }

        public string Get_code()
        {
            // Methods are placed in registration order, matching their TMethod indices.
            string allCodes = string.Join("\r\n", codes_Total.ToArray());
            return TempCode_Total.Replace("{0}", allCodes);
        }

        public void Clear()
        {
            codes_Total.Clear();
            heads.Clear();
        }

        /// <summary>
        /// A name is one or more characters other than brackets, braces, pipe, semicolon or
        /// whitespace; the optional index may be empty or signed, so in {flow[-1]} group 1 is flow
        /// and group 4 is -1.
        /// </summary>
        public static Regex FuncRegex = new Regex(@"\{\|?((#|[^\[\]\{\}\|;\s])+)(\[([\-\+][0-9]+|[0-9]+)?\])?\|?\}");
       public static string FuncRegexString= @"^[^\[\]\{\}\|;\s]+$";


        /// <summary>
        /// Prepended to every full template so snippet bodies can use these namespaces without
        /// their own using lines.
        /// </summary>
        public static string CommonUse = @"
using System;      
using System.Collections;
using System.Collections.Generic;
using System.Text;               
using System.IO;   
using System.Linq;
using System.Drawing;
using Hydro.CommonBase;
";
        /// <summary>
        /// myMethod's parameters match the first getResult overload.
        /// </summary>
        public static string TempCode_express =CommonUse+ @"
namespace CoustomEval
{           
    [Serializable]
    public class myLib
    {
        public double myMethod(List<double> paramArray,List<double[]> patternArray,LogicModelParams param=null,GeneticParams gParam=null)
        {
{0}
        }
    }
}";
        private static string TempCode_Total = CommonUse+ @"
namespace CoustomEval
{           
    [Serializable]
    public class myLib
    {
{0}
    }
}";
        /// <summary>
        /// Per-method piece whose output Get_code places inside TempCode_Total.
        /// </summary>
        public static string TempCode_expressCommon = @"
{2}
        public double TMethod{1}(List<double> paramArray,List<double[]> patternArray,LogicModelParams param=null,GeneticParams gParam=null)
        {
{0}
        }"; 
        public static string TempCode_preToolCommon = @"
{2}
        public double TMethod{1}(LogicModelParams param, WdnmoParam wParam,GeneticParams gParam,calcParam cParam)
        {
{0}
        }";
        public static string TempCode_Set = CommonUse + @"
namespace CoustomEval
{           
    [Serializable]
    public class myLib
    {
        public dict<string,dict> myMethod(dict<string,dict> map_node,dict<string,dict> map_link)
        {
{0}
        }
    }
}";

        public static string TempCode_preTool = CommonUse + @"
namespace CoustomEval
{           
    [Serializable]
    public class myLib
    {
        public object myMethod(LogicModelParams param, WdnmoParam wParam,GeneticParams gParam,calcParam cParam)
        {
{0}
        }
    }
}";
        public static void fi()
        {
            
        }
        public static string helpText_Function
        {
            get
            {
                // Embedding TempCode_express keeps the skeleton shown to users identical to the
                // one compiled.
                return @"
=======[对象说明]======
Values：用来存储多个时刻的计算结果值，单时刻计算值，长度为1；多时刻计算时，长度为时段数；
LogicValues：通常用来存储多个时刻的设置值，初始长度模式与Values一致；也可以作为曲线使用，使用数据来源为模式系数的选项，将一段自定义曲线存入；


=======[引用对象的方法]======
①一般使用""{标签}""或""{变量名称}""来引用变量，标签和变量名称有重复时，优先判定为标签；返回的是double类型。变量的值取决于变量的数据来源决定；
②获取数组和数组中的值：
    -使用""{标签[]}""来引用变量的LogicValues，返回double[]类型。
    -使用""{标签[i]}""来获取变量的LogicValues中的第i个值，返回double类型。
    -使用""{标签[-/+i]}""来获取过去或未来时刻的值，返回double类型。例如{标签[-1]}表示获取上一时刻的值，{标签[+1]}表示获取下一时刻的值。
③同样的，用""{标签<>}""、""{标签<i>}""、""{标签<-/+i>}""来获取Values的相关值。

语法说明：
    编译环境为.netframework4.0，支持的语法如下：
类型转换建议使用Convert.ToDouble()，例如""Convert.ToDouble(变量名称)""，或者""变量名称 as T""


程序集框架构造如下，需要填写{0}中的内容：
" + TempCode_express + @"
";
            }
        }
        public static string helpText_Model
        {
            get
            {
                return @"
使用""{变量名称}""来引用变量，返回的是double类型。例如""{XX流量}""引用变量XX流量，变量的值取决于变量的数据来源
使用""{变量名称[]}""来引用变量的LogicPattern，返回double[]类型。
使用""{变量名称[i]}""来获取变量的LogicPattern中的第i个值，返回double类型。
编译环境为.netframework4.0，支持的语法如下：
类型转换建议使用Convert.ToDouble()，例如""Convert.ToDouble(变量名称)""，或者""变量名称 as T""



程序集框架构造如下，需要填写{0}中的内容：
" + TempCode_preTool + @"
";
            }
        }

        public static string helpText_Set
        {
            get
            {
                return @"
[类型说明]
dict：字典类对象，等价于dictionary<string,object>
[变量说明]
dict map ：引用节点类对象集合
dict map_link ：链接类对象集合

[属性使用示例]
obj[""type""] as string==""JUNCTION""
obj[""EN_ELEVATION""] as float==0.1f

[示例]
dict re = new dict();
foreach (var m in map)
{
    string id = m.Key;
    dict obj  = m.Value as dict;
    if (obj[""type""] as string==""JUNCTION"" && obj[""otype""] as string ==""Meter"")
        re.Add(id, obj);
}
return re;


//节点属性清单
type //类型 JUNCTION RESERVOIR TANK
otype //子类型 JUNCTION METER NOZZLE RESERVOIR TANK
EN_ELEVATION //标高
EN_BASEDEMAND //基本需水量
EN_PATTERN //模式
EN_EMITTER //射流系数
EN_INITQUAL //初始水质
EN_SOURCEQUAL
EN_SOURCEPAT
EN_SOURCETYPE
EN_TANKLEVEL
EN_DEMAND
EN_HEAD
EN_PRESSURE
EN_QUALITY
EN_SOURCEMASS
EN_INITVOLUME
EN_MIXMODEL
EN_MIXZONEVOL

//节点管线清单
type //类型 CVPIPE PIPE PUMP PRV PSV PBV FCV TCV GPV
otype //子类型 CVPIPE PIPE PUMP PRV PSV PBV FCV TCV GPV
EN_DIAMETER
EN_LENGTH
EN_ROUGHNESS
EN_MINORLOSS
EN_INITSTATUS
EN_INITSETTING
EN_KBULK
EN_KWALL
EN_FLOW
EN_VELOCITY
EN_HEADLOSS
EN_STATUS
EN_SETTING
EN_ENERGY
";
            }
        }
    }
}
