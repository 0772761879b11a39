/*
 * Declares empty parameter holder classes, one of them carrying an error message, plus two
 * Dictionary subclasses that serve as short names for maps.
 */
using System.Collections.Generic;

namespace Hydro.CommonBase
{
    public class LogicModelParams
    {
    }

    public class GeneticParams
    {
    }

    public class calcParam
    {
    }

    public class WdnmoParam
    {
        public string ErrorMessage;
    }

    public class dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    /// <summary>
    /// 字典类对象，等价于Dictionary&lt;string,object&gt;
    /// </summary>
    public class dict : Dictionary<string, object>
    {
    }
}
