/*
 * Command-line demo that compiles its first argument as an expression body, parses the remaining
 * arguments as doubles, and prints the computed value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Hydro.CodeProvider;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            // Exit codes are 2 for missing arguments, 1 for a compile failure and 0 on success.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono Example.exe \"return paramArray[0] + paramArray[1];\" 1.5 2");
                return 2;
            }
            var eval = new Eval(args[0], EvalTemplate.TempCode_express);
            if (!eval.isInit)
            {
                Console.WriteLine(eval.errString);
                return 1;
            }
            // Invariant culture makes "1.5" parse the same under any locale, and an argument that
            // is not a number throws FormatException.
            List<double> paramArray = args.Skip(1).Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToList();
            Console.WriteLine(eval.getResult(paramArray).ToString(CultureInfo.InvariantCulture));
            return 0;
        }
    }
}
