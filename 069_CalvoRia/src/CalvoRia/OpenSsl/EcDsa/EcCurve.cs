/*
 * Names elliptic curves by fixed values 0 to 26, starting with the SEC prime curves and then SEC
 * binary curves, first the r1 set and then the k1 set.
 */
namespace CalvoRia.OpenSsl.EcDsa
{
    public enum EcCurve
    {
        SecP224r1 = 0,
        SecP384r1 = 1,
        SecP521r1 = 2,
        SecT163r2 = 3,
        SecT233r1 = 4,
        SecT283r1 = 5,
        SecT409r1 = 6,
        SecT571r1 = 7,
        SecT163k1 = 8,
        SecT233k1 = 9,
        SecT283k1 = 10,
        SecT409k1 = 11,
        SecT571k1 = 12,
        /// <summary>
        /// The Brainpool curves pair each size's R1 curve with its twisted T1 form, the R1 curve
        /// taking the lower value.
        /// </summary>
        BrainpoolP160R1 = 13,
        BrainpoolP160T1 = 14,
        BrainpoolP192R1 = 15,
        BrainpoolP192T1 = 16,
        BrainpoolP224R1 = 17,
        BrainpoolP224T1 = 18,
        BrainpoolP256R1 = 19,
        BrainpoolP256T1 = 20,
        BrainpoolP320R1 = 21,
        BrainpoolP320T1 = 22,
        BrainpoolP384R1 = 23,
        BrainpoolP384T1 = 24,
        BrainpoolP512R1 = 25,
        BrainpoolP512T1 = 26
    }
}
