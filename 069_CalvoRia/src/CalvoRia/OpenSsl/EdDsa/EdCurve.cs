/*
 * Chooses between the Ed25519 and Ed448 Edwards curves for EdDSA.
 */
namespace CalvoRia.OpenSsl.EdDsa
{
    public enum EdCurve
    {
        Ed25519,
        Ed448
    }
}
