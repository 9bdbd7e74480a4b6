/*
 * Tunnel status values; Off has underlying value zero, so it is the default.
 */
using System.Net.Http;

namespace Nova.Services;

public enum TunnelState { Off, Connecting, Connected, NoAnswer, Failed }
