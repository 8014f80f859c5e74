namespace CalvoRia.Tar
{
    /// <summary>
    /// This class contains all the definitions used in the package.
    /// </summary>
    class TarConstants
    {
        /**
        * The length of the name field in a header buffer.
        */
        internal const int NAMELEN = 100;

        /**
         * The special GNU name used for Gnu long links.
         */
        internal const string GNU_LONGLINK = "././@LongLink";

        /**
        * Identfies a GNU long link entry
	    * contains the name of its successor entry
        * this entry appears at the begining of a tar if the name of the successor entry does not fit into 100 chars
        */
        internal const byte LF_GNUTYPE_LONGNAME = (byte)'L';
        
        /**
        * The length of the mode field in a header buffer.
        */
        protected int MODELEN = 8;

        /**
         * The length of the user id field in a header buffer.
         */
        protected int UIDLEN = 8;

        /**
         * The length of the group id field in a header buffer.
         */
        protected int GIDLEN = 8;


        /**
         * The length of the checksum field in a header buffer.
         */        
        protected int CHKSUMLEN = 8; 

        /**
         * The length of the size field in a header buffer.
         */
        protected int SIZELEN = 12;


        /**
         * Maximum value that can be encoded in tar field of SIZELEN length.
         */
        protected long MAXSIZE = 0x1FFFFFFFFL;

        /**
         * The length of the magic field in a header buffer.
         */
        protected int MAGICLEN = 8;


        /**
         * The length of the modification time field in a header buffer.
         */
        protected int MODTIMELEN = 12;


        /**
         * The length of the user name field in a header buffer.
         */
        protected int UNAMELEN = 32;

        /**
         * The length of the group name field in a header buffer.
         */
        protected int GNAMELEN = 32;

        /**
         * The length of the devices field in a header buffer.
         */
        protected int DEVLEN = 8;

        /**
         * Value used in tarType - A regular file
         */
        protected byte LF_NORMAL = (byte) '0';

        /**
         * Value used in tarType - A hard link
         */
        protected byte LF_LINK = (byte) '1';

        /**
         * Value used in tarType - A symbolic link
         */
        protected byte LF_SYMLINK = (byte) '2';

        /**
         * Value used in tarType - A character device
         */
        protected byte LF_CHR = (byte) '3';

        /**
         * Value used in tarType - A block device
         */
        protected byte LF_BLK = (byte) '4';

        /**
         * Value used in tarType - A directory
         */
        protected byte LF_DIR = (byte) '5';

        /**
         * The 'old' tar format
         */
        protected string TMAGIC = "ustar";

        /**
         * The GNU tar format
         */
        protected string GNU_TMAGIC = "ustar  ";
    }
}
