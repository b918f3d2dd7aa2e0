namespace welraLia.taldaRo
{
    /// <summary>
    /// State of one step run; kept as stepExecStatus text in the model XML, where it is found
    /// again by XPath, so the names are lower case.
    /// </summary>
    public enum stepState
    {
        complete,
        wait,
        error,
        notCompleted
    }

    /// <summary>
    /// State of a whole run, kept as the status attribute of the model's root.
    /// </summary>
    public enum executionStatus
    {
        executing,
        sleeping,
        finish,
        error,
        Reset
    }

    public enum executionMode
    {
    }

    /// <summary>
    /// Side of the target figure that an arrowhead points in from.
    /// </summary>
    internal enum arrowHeadFrom
    {
        north,
        east,
        south,
        west
    }

    public enum connectionType
    {
        SQL,
        ORACLE,
        MSACCESS,
        MYSQL
    }
}
