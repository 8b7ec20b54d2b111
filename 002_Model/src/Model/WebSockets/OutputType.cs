/*
 * Tells standard output apart from standard error in captured process output.
 */
using App.Core.Enums;
using App.Model.Config;

namespace App.Model.WebSockets
{
    public enum OutputType
    {
        StandardOutput,
        StandardError
    }
}
