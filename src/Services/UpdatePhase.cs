/*
 * Update phases, one value at a time; Idle is zero and therefore the default.
 */
namespace Nova.Services;

public enum UpdatePhase { Idle, Checking, Available, Downloading, Ready, UpToDate, Failed }
