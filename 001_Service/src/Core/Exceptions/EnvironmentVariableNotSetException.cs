namespace App.Core.Exceptions
{
    public class EnvironmentVariableNotSetException : Exception
    {
        public EnvironmentVariableNotSetException(string name)
            : base($"Environment variable {name} is not set")
        {
        }
    }
}
