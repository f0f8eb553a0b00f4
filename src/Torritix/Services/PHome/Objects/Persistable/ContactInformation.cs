/*
 * Holds one contact's first and last name, email address and two phone numbers as a plain row
 * object, with an integer key and an alias flag.
 */
namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A contact of the ContactInformation table
    /// </summary>
    public class ContactInformation
    {
        public int Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }

        public string AlternatePhoneNumber { get; set; }

        public bool IsAlias { get; set; }
    }
}
