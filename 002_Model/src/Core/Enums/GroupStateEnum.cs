namespace App.Core.Enums
{
    public enum GroupStateEnum
    {
        Disabled,
        Enabled,
        RelatedProcess
    }
}
