/*
 * Defines a summary message (page size, MD5, item count and total size), a request naming a Limit
 * and a Page, and a reply holding one page of item records, each with an id, a parent id and an
 * MD5. ExchangeCheckItem is not a message itself; it is written inline inside the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MeltaLio.Common.Functions;


namespace MeltaLio.Common.Messaging.Sync {
    public class ExchangeMasterCheck : SMessage {
        
        public int PageSize;
        public byte[] Md5;
        public uint ItemsCount;
        public long TotalSize;

        public ExchangeMasterCheck() {
            MsgType = EnumMsgType.ExchangeMasterCheck;
        }

        public ExchangeMasterCheck(SMsgTransport t) {
            Deserialize(t.Payload);
        }


        protected override void serialize(iStream payload) {
            payload.Add(PageSize);
            payload.Add(Md5);
            payload.Add(ItemsCount);
            payload.Add(TotalSize);
        }


        protected override void deserialize(iStream payload) {

            PageSize = payload.ToInt32();
            Md5 = payload.ToBytes();
            ItemsCount = payload.ToUInt32();
            TotalSize = payload.ToInt64();
        }
    }

    public class GetExchangeChecks : SMessage {

        public int Limit;
        public int Page;

        public GetExchangeChecks() {
            // Uses the literal type 417, while the summary and the reply take their types from
            // EnumMsgType.
            MsgType = 417;
        }

        public GetExchangeChecks(SMsgTransport t) {
            Deserialize(t.Payload);
        }


        protected override void serialize(iStream payload) {
            payload.Add(Limit);
            payload.Add(Page);
        }

        protected override void deserialize(iStream payload) {

            Limit = payload.ToInt32();
            Page = payload.ToInt32();
        }


    }

    public class ExchangeCheckItem {

        public byte[] ExId;
        public byte[] ExParentId;
        public byte[] Md5;


        /// <summary>
        /// Writes the three arrays in order with no count or type of its own, so the reader must
        /// know how many items follow.
        /// </summary>
        public void Serialize(iStream payload) {

            payload.Add(ExId);
            payload.Add(ExParentId);
            payload.Add(Md5);
        }

        public void Deserialize(iStream payload) {

            ExId = payload.ToBytes();
            ExParentId = payload.ToBytes();
            Md5 = payload.ToBytes();
        }

    }

    public class RetExchangeChecks : SMessage {

        public int Page;

        public List<ExchangeCheckItem> Items;

        public RetExchangeChecks() {
            MsgType = EnumMsgType.RetExchangeChecks;
        }

        public RetExchangeChecks(SMsgTransport t) {
            Deserialize(t.Payload);
        }


        protected override void serialize(iStream payload) {

            payload.Add(Page);

            // Items must be set before serializing; the count is written ahead of the items so
            // deserialize knows how many to read.
            payload.Add(Items.Count);
            foreach (ExchangeCheckItem i in Items)
                i.Serialize(payload);
        }

        protected override void deserialize(iStream payload) {

            // A fresh list is created on every read, so a received reply always has non-null
            // Items, empty when the count is 0 or less.
            Items = new List<ExchangeCheckItem>();

            Page = payload.ToInt32();

            int count = payload.ToInt32();

            for(int i = 0; i < count; i++) {

                var item = new ExchangeCheckItem();
                item.Deserialize(payload);
                Items.Add(item);
            }
        }

    }
}
