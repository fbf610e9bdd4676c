/*
 * Declares a COM interface, found by its GUID, that places, drops, answers, holds and transfers
 * calls identified by integer TAPI call handles.
 */
namespace NETCDCSFE
{
  #region using
  using System;
  using System.Runtime.InteropServices;
  #endregion

  /// <summary>
  /// Each method is bound to its dispatch ID, so these IDs must match the COM server's.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("467E8F74-C0DB-447F-85E1-9793A406C344")]
  public interface _DALRIVIKApp
  {
    /// <summary>
    /// The optional sCustField is passed by reference and may be changed by the server. The int
    /// result is not a call handle as far as this interface shows.
    /// </summary>
    [DispId(1610809350)]
    int MakeCall([MarshalAs(UnmanagedType.BStr), In] string sPhoneNumber, [MarshalAs(UnmanagedType.BStr), In, Out, Optional, DefaultParameterValue("")] ref string sCustField);
    [DispId(1610809351)]
    bool DropCall([In] int hTapiCall);
    [DispId(1610809353)]
    bool SetupTransfer([In] int hTapiCall, [MarshalAs(UnmanagedType.BStr), In] string sDestAddress);
    [DispId(1610809354)]
    bool CompleteTransfer([In] int hTapiCall);
    [DispId(1610809355)]
    bool AnswerCall([In] int hTapiCall);
    [DispId(1610809356)]
    bool HoldCall([In] int hTapiCall);
    [DispId(1610809357)]
    bool UnHoldCall([In] int hTapiCall);
    [DispId(1610809360)]
    bool BlindTransfer([In] int hTapiCall, [MarshalAs(UnmanagedType.BStr), In] string sDestAddress);
    /// <summary>
    /// The Can methods let a caller check whether a transfer is possible for a call handle before
    /// requesting it.
    /// </summary>
    [DispId(1610809379)]
    bool CanBlindTransfer([In] int hTapiCall);
    [DispId(1610809380)]
    bool CanSetupTransfer([In] int hTapiCall);
  }
}
