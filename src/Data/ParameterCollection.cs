using System.Collections.Generic;

namespace Scan.Data
{
    /// <summary>
    /// Named values bound to the parameters of a statement, for example "@id" to 7.
    /// </summary>
    public class ParameterCollection : Dictionary<string, object>
    {
    }
}
