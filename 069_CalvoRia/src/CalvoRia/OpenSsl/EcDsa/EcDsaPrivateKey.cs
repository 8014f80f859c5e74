/*
 * Wraps a BouncyCastle elliptic-curve private key. It can load that key from text or from encoded
 * bytes, and it can derive the matching public key. Both Load overloads first parse into a generic
 * key parameter. FromKeyParameter then keeps only EC private parameters whose algorithm name is
 * "EC" and throws WrongPublicKeyException for anything else. The public key is recomputed on every
 * call, and nothing is cached.
 */
using CalvoRia.OpenSsl.Exceptions;
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;

namespace CalvoRia.OpenSsl.EcDsa
{
    public class EcDsaPrivateKey : PrivateKey
    {
        ECPrivateKeyParameters privateKeyParameters;

        public PublicKey GetPublicKeyEcDsa()
        {
            return GetPublicKey() as EcDsaPublicKey;
        }

        public override PublicKey GetPublicKey()
        {
            var domainParameters = privateKeyParameters.Parameters;
            // The public point is Q = d·G: the private scalar D times the curve's base point G,
            // computed with a fixed-point comb multiplier.
            var publicPoint = new Org.BouncyCastle.Math.EC.Multiplier.FixedPointCombMultiplier()
                                .Multiply(domainParameters.G, privateKeyParameters.D);
            ECPublicKeyParameters publicKeyParameters = null;
            // When the key carries a named-curve identifier, the public key keeps that identifier
            // instead of copying the explicit domain parameters, so it still refers to the same
            // named curve.
            if (privateKeyParameters.PublicKeyParamSet != null)
                publicKeyParameters = new ECPublicKeyParameters(privateKeyParameters.AlgorithmName, publicPoint, privateKeyParameters.PublicKeyParamSet);
            else
                publicKeyParameters = new ECPublicKeyParameters(privateKeyParameters.AlgorithmName, publicPoint, domainParameters);
            return new EcDsaPublicKey(publicKeyParameters);
        }


        internal override AsymmetricKeyParameter ToBouncyCastleKey()
        {
            return privateKeyParameters;
        }
        internal EcDsaPrivateKey(ECPrivateKeyParameters keyParameters)
        {
            privateKeyParameters = keyParameters;
        }
        private static EcDsaPrivateKey FromKeyParameter(AsymmetricKeyParameter keyParameter)
        {
            if (keyParameter is ECPrivateKeyParameters)
            {
                // Only the exact name "EC" is accepted; an EC key labelled with any other
                // algorithm name is rejected, and that name goes into the exception message.
                if ("EC".Equals((keyParameter as ECPrivateKeyParameters).AlgorithmName))
                {
                    return new EcDsaPrivateKey((ECPrivateKeyParameters)keyParameter);
                }
                throw new WrongPublicKeyException("Unknown encryption algorithm : " + (keyParameter as ECPrivateKeyParameters).AlgorithmName);
            }
            throw new WrongPublicKeyException("Not an RSA private key object: " + keyParameter);
        }
        public static EcDsaPrivateKey Load(string data)
        {
            return FromKeyParameter(OpenSslUtil.CreatePrivateKey(data, null));
        }
        public static EcDsaPrivateKey Load(byte[] data)
        {
            // BouncyCastle's PrivateKeyFactory expects DER-encoded PKCS#8 PrivateKeyInfo bytes.
            return FromKeyParameter(PrivateKeyFactory.CreateKey(data));
        }
    }
}
