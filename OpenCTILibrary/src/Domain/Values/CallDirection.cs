namespace OpenCTILibrary.Domain.Values
{
    /// <summary>
    /// Values of OpenCTIObject_Call.CallDirection, the same as the CALLTYPE_ codes in OpenCTIBasics.
    /// </summary>
    public static class CallDirection
    {
        public const int incomingCall = 1;
        public const int outgoingCall = 2;
        public const int internalCall = 3;
    }
}
