/*
 * Declares the licensing contracts: a transport that posts a field dictionary to an endpoint and
 * gets a dictionary back, a signer for demo activation proofs, and enums for lease and contact
 * state.
 */
using System.Collections.Generic;

namespace Rendano.Licensing {
public interface ILicenseTransport { Dictionary<string, object> Post(string endpoint, Dictionary<string, object> fields); }
public interface IDemoActivationProof { string Sign(string context, string challengeId, string deviceId, string hardware, string challenge); }
public enum LeaseState { NotActivated, Pending, Valid, TimeExpired, Invalid, ClockInvalid,
  HardwareChanged, DeviceDisconnected }
public enum ContactState { Never, Online, Offline, Rejected, RateLimited, ProtocolError,
  DeviceDisconnected, DemoIdentityUnavailable }
}
