/*
 * Declares DALRIVIKApp as an imported COM interface, taking every member from _DALRIVIKApp.
 */
namespace NETCDCSFE
{
  #region using
  using System.Runtime.InteropServices;
  #endregion

  [ComImport]
  [TypeIdentifier]
  [Guid("467E8F74-C0DB-447F-85E1-9793A406C344")]
  public interface DALRIVIKApp : _DALRIVIKApp
  {
  }
}
