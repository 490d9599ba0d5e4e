/*
 * Request and reply messages for the organisations a user can reach. GetOrgs carries only a user
 * id. RetOrgs sends the id back with a counted list of nested Org records: the id, an Int32 count,
 * then each Org's id and name, read back in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Info.Users
{
    /// <summary>
    /// get the orgs a user has access
    /// </summary>
    public class GetOrgs : IMessage
    {
        public long UserId;

        public GetOrgs()
        {
            MsgType = EnumMsgType.ClientGetOrgs;
        }

        /// <summary>
        /// Also sets UserId; the parameterless constructor leaves it at 0.
        /// </summary>
        public GetOrgs(long id)
        {
            MsgType = EnumMsgType.ClientGetOrgs;
            UserId = id;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(UserId);
        }

        protected override void deserialize(iStream payload)
        {
            UserId = payload.ToInt64();
        }

    }

    public class RetOrgs : IMessage
    {
        public long UserId;
        public List<Org> Orgs;

        public RetOrgs()
        {
            MsgType = EnumMsgType.ClientRetOrgs;
        }

        /// <summary>
        /// A null Orgs list is sent as a count of 0, and deserialize always builds a new list, so a
        /// null on the sender arrives as an empty list.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(UserId);
            if (Orgs != null)
            {
                payload.Add(Orgs.Count);
                foreach (Org org in Orgs)
                {
                    org.Serialize(payload);
                }
            }
            else
            {
                payload.Add(0);
            }
        }

        protected override void deserialize(iStream payload)
        {
            UserId = payload.ToInt64();
            int num = payload.ToInt32();
            Orgs = new List<Org>();
            for (int i = 0; i < num; i++)
            {
                Org org = new Org();
                org.Deserialize(payload);
                Orgs.Add(org);
            }
        }

        /// <summary>
        /// One organisation entry, written as its Int64 id followed by its name.
        /// </summary>
        public class Org
        {
            public long OrgId;
            public string Name;

            public void Serialize(iStream payload)
            {
                payload.Add(OrgId);
                payload.Add(Name);
            }

            public void Deserialize(iStream payload)
            {
                OrgId = payload.ToInt64();
                Name = payload.ToString();
            }
        }
    }
}
