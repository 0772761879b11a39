/*
 * Compiles user-written C# at runtime with CodeDom into an in-memory library, then calls a method
 * on the created CoustomEval.myLib instance through reflection. The two-string constructor
 * compiles one snippet at once and resolves myMethod. The constructor taking an EvalTemplate only
 * registers its body. CompileTotalInstance later compiles every registered body as one class, and
 * callers hand its instance and TMethod infos back through SetTmp and SetMethodInfo. A failed
 * compile yields error text instead of an instance, leaving isInit false and errString set.
 */
using System;
using System.Collections.Generic;
using System.Linq;             
using System.CodeDom.Compiler;                     
using Hydro.CommonBase; 
using System.Reflection;
                 
namespace Hydro.CodeProvider
{
    public class EvalResult  
    {   
        public object obj; 
        /// <summary>
        /// Entry i is the TMethod compiled for the snippet registered at index i.
        /// </summary>
        public List<MethodInfo> infos; 
        public EvalResult(object obj, List<MethodInfo> infos)
        {
            this.obj = obj;
            this.infos = infos;
        }
    }
    [Serializable]
   public class Eval 
    {
       public static bool 本地项目编译 = false;   
       private int paramNum;
       private string code;

       private string tempCode = null;
       public object tmp;
       private List<string> refs = new List<string>();
       private List<string> usings = new List<string>();
       /// <summary>
       /// TreatHead appends imported libraries here, so they are referenced by this instance's
       /// compile.
       /// </summary>
       public List<string> defaultRefs = new List<string>() { "system.dll", "Microsoft.CSharp.dll", "System.Data.dll", "System.Windows.Forms.dll", "Microsoft.VisualBasic.dll", "System.Management.dll", "System.Drawing.dll",
       "System.Runtime.dll","System.Collections.dll","System.Linq.dll",GlobalPath.Path+ "Hydro.CommonBase.dll"};
       private MethodInfo mi;
       /// <summary>
       /// Stays -1 for the constructors that compile directly.
       /// </summary>
       private int FunctionIndex = -1;
        public Eval(string CharpCode, string tempCode,EvalTemplate me_temp,string DisplayName)
        {  
            // Read before Add_code, so it equals the value substituted for {1}: with two bodies
            // already added, this snippet becomes TMethod2.
            FunctionIndex = me_temp.Count;
            string body = TreatHead(CharpCode);
            // The header is the text TreatHead cut from the front; its lines go to the template so
            // the combined compile re-reads them, while only the body becomes the method.
            me_temp.heads.AddRange(CharpCode.Substring(0, CharpCode.Length - body.Length).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            CharpCode = body;
            me_temp.Add_code(CharpCode, tempCode,DisplayName);
            // Nothing is compiled here; whether the snippet builds is known only from
            // CompileTotalInstance.
            isInit = true;
        }

        public static object CompileTotalInstance(EvalTemplate me_temp)
        {
            string totalCode = me_temp.Get_code();
            // Header lines of all snippets precede the class, so TreatHead in this constructor
            // re-extracts them as references and usings.
            Eval eval = new Eval(string.Join("\n", me_temp.heads) + totalCode);
            if (!eval.isInit)
            {
                // The compiler errors and source come back as a string, so callers must check the
                // returned type.
                return eval.errString;
            }
            else
            {
                List<MethodInfo> infos = new List<MethodInfo>();
                Type type = eval.tmp.GetType();
                for (int i = 0; i < me_temp.Count; i++)
                {
                    // Index i matches the {1} value Add_code gave the i-th body; GetMethod yields
                    // null if no such method exists.
                    infos.Add(type.GetMethod(string.Format("TMethod{0}", i)));
                }
                return new EvalResult(eval.tmp, infos);
            }
        }

        //==========公式部分===========
        public Eval(string code)
        {
            tempCode = null;
            this.code = TreatHead(code);
            this.tmp = getInstance(true);
            // getInstance reports a failed compile by returning text rather than an instance.
            if (this.tmp is string)
            {
                isInit = false;
                errString = tmp.ToString();
            }
            else
            {
                isInit = true;
            }
        }
        public void SetTmp(Object tmp)
        {
            this.tmp = tmp;
        }
        public void SetMethodInfo(List<MethodInfo> info)
        {
            // Picks this snippet's method using the index recorded at construction.
            mi = info[FunctionIndex]; 
        }

        //==========其他部分===========
        public Eval(string CharpCode, string tempCode)
        {
            CharpCode = TreatHead(CharpCode);
            this.tempCode = tempCode;  
            this.code =CharpCode;
            this.tmp = getInstance(false);
            if (this.tmp is string)
            {
                isInit = false;
                errString = tmp.ToString();
            }
            else
            {
                Type type=tmp.GetType();
                // TempCode_express, TempCode_Set and TempCode_preTool all name their entry point
                // myMethod.
                this.mi = type.GetMethod("myMethod");
                isInit = true;
            }
        }
        /// <summary>
        /// 处理头部
        /// </summary>
        /// <param name="CharpCode"></param>
        /// <returns></returns>
        private string TreatHead(string CharpCode)
        {
            // Each leading import line adds GlobalPath.configPath plus the name to the references,
            // and each leading using line is kept as a directive. Both kinds are cut by dropping
            // the line and its newline, with Math.Min covering a last line that has none. The
            // first other line, including a blank one, ends the header. For example, import a.dll;
            // followed by return 1; adds configPath plus a.dll and returns just return 1;.
            string[] lines = CharpCode.Split('\n');
            foreach (string s in lines)
            {
                string t = s.Trim(); 
                if (t.ToLower().IndexOf("import") == 0)
                {
                    // The keyword matches in any case; the name keeps its own, since the file
                    // system may tell the cases apart.
                    string libName = t.Substring("import".Length).Trim().Trim(';');  
                    defaultRefs.Add(GlobalPath.configPath+libName);
                    CharpCode=CharpCode.Substring(Math.Min(s.Length + 1, CharpCode.Length));
                } 
                else if(t.ToLower().IndexOf("using") == 0)
                {
                    usings.Add(t);
                    CharpCode=CharpCode.Substring(Math.Min(s.Length + 1, CharpCode.Length));
                }
                else
                {
                    break;
                }
            }
            return CharpCode;
        }

        private object getInstance(bool isCommon)
        {    
            Dictionary<string, string> providerOptions = new Dictionary<string, string>();
            providerOptions["CompilerVersion"] = "v4.0"; 


            CodeDomProvider provider = CodeDomProvider.CreateProvider("CSharp", providerOptions);  
            ICodeCompiler compiler = provider.CreateCompiler();
            CompilerParameters cp = new CompilerParameters();
            defaultRefs.ForEach((reference) => cp.ReferencedAssemblies.Add(reference)); 
            System.Text.StringBuilder source = new System.Text.StringBuilder();
            usings.ForEach((u) => source.AppendLine(u));
            if(tempCode!=null)
            {
                // Every {0} in the template takes the code; without a template the code must
                // itself declare CoustomEval.myLib.
                source.Append(tempCode.Replace("{0}", this.code));  
            }
            else
            {  
                source.Append(this.code);       
            } 
            cp.CompilerOptions = "/t:library /platform:anycpu /optimize+";
            cp.GenerateInMemory = true; 
            CompilerResults cr = compiler.CompileAssemblyFromSource(cp, source.ToString());      
            if (cr.Errors.HasErrors)
            {
                string errors = "";
                foreach (var error in cr.Errors)
                { 
                    errors += error.ToString() + "\r\n";
                }
                // Errors are joined one per line, and the full source follows the separator.
                return string.Format("{0}<=====>{1}", errors, source); 
            }
            else
            {
                Assembly assembly = cr.CompiledAssembly;
                return assembly.CreateInstance("CoustomEval.myLib");
            }
        }


        public double getResult(List<double> paramArray,List<double[]> patternArray=null ,LogicModelParams param=null,GeneticParams gParam=null)
        { 
           // An uncompiled or unresolved method yields 0 rather than an exception.
           if (mi == null || tmp == null) return 0;
           try
           {
               // Arguments follow the formula signature of myMethod and TMethod; a non-double
               // result fails the cast and lands in the catch below.
               double re = (double)(mi.Invoke(tmp, new object[] { paramArray,patternArray,param ,gParam}));
               return re;
               
           }
           catch (Exception)
           {

               throw new Exception("表达式错误");

           }
        }
        public double ChangeParam(LogicModelParams param,WdnmoParam wParam,GeneticParams gParam,calcParam cParam)
        {
            if (mi == null || tmp == null) return 0;
            try
            {
                double re = (double)(mi.Invoke(tmp, new object[] { param, wParam , gParam,cParam }));
                return re;

            }
            catch (Exception e)
            {
                // Instead of throwing, the message with the method name is stored on wParam and -1
                // is returned.
                wParam.ErrorMessage = "执行预处理插件[" + mi.Name+"]时报错：" + e.Message; 
                return -1;

            } 
        }


        public object getResult(Dictionary<string, Dictionary<string, double>> dict_param)
        { 
            // Unlike the double overloads, there is no null check here; exceptions from Invoke
            // reach the caller.
            object re = (mi.Invoke(tmp, new object[] { dict_param }));
            return re;
        }
        /// <summary>
        /// 对设置类型的数据进行运算
        /// </summary>
        /// <param name="dict_node"></param>
        /// <param name="dict_link"></param>
        /// <returns></returns>
        public object getResult(Hydro.CommonBase.dict<string,dict> dict_node,Hydro.CommonBase.dict<string,dict> dict_link)
        {
            object re = (mi.Invoke(tmp, new object[] { dict_node, dict_link }));
            return re;
        }
        public string errString;
        public bool isInit = false;  
        public string checkMethod()
        {
            Random r = new Random();
            List<double> values = new List<double>();
            // Passes paramNum random values in [0, 1) as one double[] argument. Null means the
            // call returned a double; otherwise the text describes the failure.
            for (int i = 0; i < paramNum; i++) values.Add(r.NextDouble());
            try
            {
                object obj = (mi.Invoke(tmp, new object[] { values.ToArray() }));
                if ((obj is double) == false) return "函数值的返回类型错误";
            }
            catch (Exception e)
            {
                return e.Message;
            }       
            return null;
        } 
  
    }
}
