namespace MeltaLio.Common.Machine
{
    public enum EnumDataItemType
    {
        File,
        Folder,

        /// <summary>
        /// Values from 10 and 50 are explicit so each group keeps its numbers when other members
        /// are added.
        /// </summary>
        Exchange = 10,  //used for everything MS exchange.  these need to be locked into position.
        ExchangeServer,
        ExchangeUser,
        ExchangeStore,
        ExchangeFolder,
        ExchangeItem,

        CloudSystemFolder = 50,
        Office356User,
        Office365UserMailFolder,
        Office365MailFolderChildFolder,
        Office365Message,
        Office365MessageFileAttachment
    }
}
