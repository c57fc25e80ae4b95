namespace BRINONOR.Controls
{
    /// <summary>
    /// Additional functions for MainWindow pages with
    /// obvious usage inside navigation tasks.
    /// </summary>
    public interface ITaskPage
    {
        /// <summary>
        /// Set the task parameter of the page.
        /// </summary>
        /// <param name="param">Task parameter, for example a hub.</param>
        void SetTaskParam(string param);
    }
}
