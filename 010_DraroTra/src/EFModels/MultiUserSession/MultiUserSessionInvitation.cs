/*
 * Records an Invitor inviting an Invitee to a session instance, each kept by name and by user id,
 * with a DateTime and a ValidFrom to ValidTo window; ValidTo is nullable, so the window may have
 * no end.
 */
using System;

namespace DraroTra.EFModels.MultiUserSession
{
    public class MultiUserSessionInvitation
    {
        public string Id { get; set; }
        public string SessionName { get; set; }
        public string SessionInstanceId { get; set; }
        public string Invitor { get; set; }
        public string InvitorUserId { get; set; }
        public DateTime DateTime { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public string Invitee { get; set; }
        public string InviteeUserId { get; set; }
    }
}
