namespace CalvoRia.Pgp.Storage
{
    /**
     * This is an interface that defines methods for storing and retrieving keyring information.
     * The keyring information can be stored on any file system or in a database or any other possible storage systems.
     *
     * The method implementation is left outside the library, so that the developer can use any possible storage system.
     */
    public interface IKeyStorage
    {

        /**
         * Returns an InputStream that can read the keyring.
         * @return an InputStream
         */
        System.IO.Stream GetInputStream();



        /**
         * This method is called in order to store the OpenPGP information.
         * @param dataStream stream with the keyring information to be stored
         * @param dataLength the length of the information. The implementation of this interface
         * can use this parameter if it is required or it can ignore it.
         */
        void Store(System.IO.Stream dataStream, int dataLength);
    }
}
