// Stand-in for the Atlas server's user manager (CALBEREL.Atlas.User): the users that the host holds.
using System.Collections;
using System.Collections.Generic;

namespace CALBEREL.Atlas.User
{
    /// <summary>
    /// Which users UserGetAll includes beside the ordinary ones.
    /// </summary>
    public enum ATUserIncludeFlag
    {
        None
    }

    /// <summary>
    /// An Atlas user.
    /// </summary>
    public class ATUserSerial
    {
        public ATGuid ObjectGuid { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// The Atlas server's user manager.
    /// </summary>
    public interface IATUserManager
    {
        ICollection UserGetAll(ATUserIncludeFlag a_flags);
    }

    /// <summary>
    /// The host's user manager over the users it holds.
    /// </summary>
    public class ATUserManager : IATUserManager
    {
        public readonly List<ATUserSerial> Users = new List<ATUserSerial>();

        public ICollection UserGetAll(ATUserIncludeFlag a_flags)
        {
            return Users.ToArray();
        }
    }
}
