/*
 * Collects signature subpackets in call order and turns them into a subpacket vector for signing.
 * Each Add method builds one library subpacket, or one of the two local revocation types, with the
 * caller's critical flag and appends it to a private list. Nothing is deduplicated, so adding the
 * same kind twice gives two entries. Checks go no further than what each subpacket constructor
 * does. GenerateVector snapshots the list, so Add calls made afterwards do not change a vector
 * already returned.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;

internal sealed class SignatureSubpacketBuilder : PgpSignatureSubpacketGenerator
{
    /// <summary>
    /// Keeps subpackets in insertion order. GenerateVector is the only member that reads this list.
    /// </summary>
    private List<SignatureSubpacket> subpackets = new List<SignatureSubpacket>();

    public SignatureSubpacketBuilder()
    {
    }

    public void AddRevocable(bool isCritical, bool isRevocable)
    {
        this.subpackets.Add(new Revocable(isCritical, isRevocable));
    }

    public void AddExportable(bool isCritical, bool isExportable)
    {
        this.subpackets.Add(new Exportable(isCritical, isExportable));
    }

    public void AddTrustSignature(bool isCritical, int depth, int trustAmount)
    {
        this.subpackets.Add(new TrustSignature(isCritical, depth, trustAmount));
    }

    public void AddKeyExpirationTime(bool isCritical, long seconds)
    {
        this.subpackets.Add(new KeyExpirationTime(isCritical, seconds));
    }

    public void AddSignatureExpirationTime(bool isCritical, long seconds)
    {
        this.subpackets.Add(new SignatureExpirationTime(isCritical, seconds));
    }

    public void AddSignatureCreationTime(bool isCritical, DateTime date)
    {
        this.subpackets.Add(new SignatureCreationTime(isCritical, date));
    }

    public void AddPreferredHashAlgorithms(bool isCritical, int[] algorithms)
    {
        // The three preference methods share one subpacket class and differ only in the tag, so
        // the tag alone decides which preference list the array fills.
        this.subpackets.Add(new PreferredAlgorithms(SignatureSubpacketTag.PreferredHashAlgorithms, isCritical, algorithms));
    }

    public void AddPreferredSymmetricAlgorithms(bool isCritical, int[] algorithms)
    {
        this.subpackets.Add(new PreferredAlgorithms(SignatureSubpacketTag.PreferredSymmetricAlgorithms, isCritical, algorithms));
    }

    public void AddPreferredCompressionAlgorithms(bool isCritical, int[] algorithms)
    {
        this.subpackets.Add(new PreferredAlgorithms(SignatureSubpacketTag.PreferredCompressionAlgorithms, isCritical, algorithms));
    }

    public void AddKeyFlags(bool isCritical, int flags)
    {
        this.subpackets.Add(new KeyFlags(isCritical, flags));
    }

    public void AddSignerUserId(bool isCritical, string userId)
    {
        // A null user id is rejected before any subpacket is built. The exception's parameter name
        // comes from StringResolver by numeric id.
        if (userId == null)
        {
            throw new ArgumentNullException(StringResolver.LookupString(-1537413138));
        }
        this.subpackets.Add(new SignerUserId(isCritical, userId));
    }

    public void AddEmbeddedSignature(bool isCritical, PgpSignature signature)
    {
        byte[] encoded = signature.GetEncoded();
        // Drops the packet header from the front of the encoding. Two bytes go when encoded.Length
        // - 1 is at most 256, and three when it is larger. Example: a 200-byte encoding keeps 198
        // bytes starting at index 2, while a 300-byte one keeps 297 bytes starting at index 3.
        byte[] dst = (encoded.Length - 1) > 0x100 ? new byte[encoded.Length - 3] : new byte[encoded.Length - 2];
        // Copying from the end means the kept bytes finish exactly where the encoding finishes.
        Array.Copy(encoded, encoded.Length - dst.Length, dst, 0, dst.Length);
        this.subpackets.Add(new EmbeddedSignature(isCritical, dst));
    }

    public void AddPrimaryUserId(bool isCritical, bool isPrimaryUserId)
    {
        this.subpackets.Add(new PrimaryUserId(isCritical, isPrimaryUserId));
    }

    public void AddNotationData(bool isCritical, bool isHumanReadable, string notationName, string notationValue)
    {
        this.subpackets.Add(new NotationData(isCritical, isHumanReadable, notationName, notationValue));
    }

    public PgpSignatureSubpacketVector GenerateVector()
    {
        SignatureSubpacket[] array = this.subpackets.ToArray();
        // ToArray builds a new array on each call, so the returned vector holds only the
        // subpackets added up to this point.
        return new PgpSignatureSubpacketVector(array);
    }

    public void AddRevocationReason(bool isCritical, byte reason, string description)
    {
        this.subpackets.Add(new RevocationReasonSubpacket(isCritical, reason, description));
    }

    public void AddRevocationKey(bool isCritical, byte keyAlgorithm, byte[] fingerprint)
    {
        // The class byte is always 0x80 here, so the body becomes 0x80, then the algorithm, then
        // the fingerprint. Callers choose only the algorithm and the fingerprint.
        this.subpackets.Add(new RevocationKeySubpacket(isCritical, 0x80, keyAlgorithm, fingerprint));
    }

    public void AddIssuerKeyId(bool isCritical, long keyId)
    {
        this.subpackets.Add(new IssuerKeyId(isCritical, keyId));
    }
}
