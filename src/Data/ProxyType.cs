/*
 * Three proxy choices; NONE comes first, so it is the enum's default value.
 */
namespace Nova.Data;

public enum ProxyType { NONE, HTTP, SOCKS }
