namespace Torritix.Services.PHome.Objects.Serviceable
{
    /// <summary>
    /// The role of a group's contact
    /// </summary>
    public enum UserType
    {
        Primary,
        Secondary,
    }
}
