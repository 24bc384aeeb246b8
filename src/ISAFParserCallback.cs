using Mellaria.SAF;

namespace Mellaria.SAF.SAFParser
{
    /// <summary>
    /// Callback interface for the expression parser.
    /// </summary>
    public interface ISAFParserCallback
    {
        /// <summary>
        /// Notifies the caller when a function is encountered in the expression.
        /// </summary>
        /// <param name="name">The name of the function on which the callback was invoked.</param>
        /// <param name="paramValues">The parameters (if any) in the body of the function.</param>
        /// <returns>The return value of the function, if any.</returns>
        object ComputeFunction(string name, params string[] paramValues);
    }
}//namespace
