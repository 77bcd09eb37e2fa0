/*
 * Row storing one password hash for a user together with its UTC time.
 */
using System;

namespace DraroTra.EFModels
{
    public class UserPasswordHistory
    {
        public int Id { get; set; }

        public string UserId { get; set; }

        public DateTime DateTimeUtc { get; set; }

        public string PasswordHash { get; set; }
    }
}
