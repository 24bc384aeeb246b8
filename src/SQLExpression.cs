namespace Mellaria.SAF.SAFParser
{
    /// <summary>
    /// Recursive descent parser for PowerFilter SQL expression
    /// </summary>
    public class SQLExpression : Parser
    {
        /// <summary>
        /// The private constructor means this class cannot be instantiated.
        /// </summary>
        private SQLExpression() {}
    }
}
