namespace TORBEVEX.CipCommunication
{
    /// <summary>
    /// Called when a parameter access has finished.
    /// </summary>
    /// <param name="result">Result of the parameter access.</param>
    /// <param name="callbackObject">Object passed by the caller.</param>
    public delegate void ParameterAccessFinishedCallback(ParameterAccessResult result, object callbackObject);

    /// <summary>
    /// Possible results of a parameter access.
    /// </summary>
    public enum ParameterAccessResult : int
    {
        /// <summary>
        /// Succeeded is zero, so a default-initialized result reads as success.
        /// </summary>
        Succeeded = 0,
        Failed = 1,
        Aborted = 2
    }
}
