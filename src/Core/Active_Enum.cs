namespace MIROVIA.Core
{
    /// <summary>
    /// The action codes that ValidateModel checks rights for.
    /// </summary>
    public enum Active_Enum
    {
        Edit = 1,
        Remove = -2,
    }
}
