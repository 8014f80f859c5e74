/*
 * Names three elliptic curves; members take implicit values 0, 1 and 2 in declared order.
 */
namespace CalvoRia.Pgp
{
        public enum EcCurve {
            P256,
            P384,
            P521
        };
}
