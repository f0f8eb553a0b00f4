namespace Torritix.Services.PHome.Objects.Persistable
{
    using Torritix.Services.PHome.Objects.Serviceable;

    /// <summary>
    /// Maps a contact to a group, as its primary or secondary contact
    /// </summary>
    public class GroupContactMapper
    {
        public int Id { get; set; }

        public int GroupId { get; set; }

        public UserType UserType { get; set; }

        /// <summary>
        /// The contact, kept in the row as its Id
        /// </summary>
        public ContactInformation ContactInformation { get; set; }

        public string ShippingAddress { get; set; }
    }
}
