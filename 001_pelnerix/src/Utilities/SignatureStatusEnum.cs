namespace pelnerix.Utilities;

/// <summary>
/// Valid must stay zero, since it is the enum's default value.
/// </summary>
public enum SignatureStatusEnum
{
    // the signature is valid
    Valid = 0,

    // the signature is not valid - not installed
    Invalid,

    // the HTML signature file does not exist
    NotFound,

    // we do not have any way to determine the signature solution
    Unknown
}
