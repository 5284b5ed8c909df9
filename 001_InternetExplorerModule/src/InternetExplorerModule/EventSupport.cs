namespace InternetExplorerModule
{
    /// <summary>
    /// The COM interface ids of the module's event interfaces.
    /// </summary>
    public static class EventSupport
    {
        public const string strEventInterfaceGUID = "6b3a1f52-8d0e-4c57-9a41-2f8e5d7c0b13";
        public const string strEventInterfaceForEventSourceGUID = "0d9c4e7a-51b2-4f86-b3e8-7a6c2d19f4e5";
    }
}
