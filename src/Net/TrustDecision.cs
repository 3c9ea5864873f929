/*
 * Two-way outcome of trusting or rejecting, exposed as a public enum.
 */
namespace EvroNex.Viewer.Net;

public enum TrustDecision { Trust, Reject }
