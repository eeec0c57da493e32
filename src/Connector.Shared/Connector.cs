/*
 * Declares a protobuf enum for connection state, with attributes keeping each value's schema name
 * for reflection, and suppresses listed compiler warnings.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Connector.Shared {

  /// <summary>
  /// Enum for connection state.
  /// </summary>
  public enum ConnectionState {
    /// <summary>
    /// As the zero value, Connected is what protobuf reads for an unset state field.
    /// </summary>
    [pbr::OriginalName("Connected")] Connected = 0,
    [pbr::OriginalName("Disconnected")] Disconnected = 1,
  }

}
#endregion Designer generated code
