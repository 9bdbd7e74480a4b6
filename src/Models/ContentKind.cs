/*
 * Three content kinds; LIVE is first, so default(ContentKind) is LIVE.
 */
namespace Nova.Models;

public enum ContentKind { LIVE, MOVIE, SERIES }
