/*
 * Builds OpenPGP encrypted messages with the BouncyCastle library, either returning armored text
 * for an in-memory string or writing to a caller's stream. Each path layers the same pieces: an
 * optional ArmoredOutputStream around the target, an encrypted-data generator with one method per
 * recipient key plus one for each entry in the shared keyPairs collection, an optional
 * compressed-data layer, and a literal-data packet carrying the payload. Streams are opened outer
 * to inner and closed inner to outer, so each packet's end is written before the layer around it
 * ends. When legacyMode is set, the stream entry points switch to old-format paths that buffer the
 * whole input and use IDEA with definite packet lengths. The Stream-array overloads first turn
 * each key stream into a public key with ReadEncryptionKey and then delegate.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp {
public partial class PGPLib {
/**
* Encrypt string for public key rings
*
* @params string, PgpPublicKeyRing[]
* @return encrypted string
*/
private string EncryptToArmoredKeyRings(string inputData, PgpPublicKeyRing[] pkr) {
// Encrypts a UTF-8 string for every given key ring and for each entry in keyPairs, and returns
// ASCII-armored text. The buffer sw is read only after the armor stream is closed, because closing
// it writes the armor footer; the outer finally closes sw whether encryption succeeds or throws.
MemoryStream sw = new MemoryStream();
try {
Stream outputStream = sw;
ArmoredOutputStream eOut = new ArmoredOutputStream(outputStream);
try {
SetArmorHeaders(eOut);
// Compression and cipher start from the instance's Compression and Cypher settings, parsed from
// their string form; with exactly one recipient ring, that key's own preferences replace them
// below.
CompressionAlgorithmTag compressAlgorithm = PgpConversionHelper.ParseCompressionAlgorithm(Compression.ToString());
SymmetricKeyAlgorithmTag encAlgorithm = PgpConversionHelper.ParseSymmetricKeyAlgorithm(Cypher.ToString());
bool integrityPacket = false;
// With several rings the configured algorithms are kept, since there is no single key whose
// preferences could be followed. A lone EC or ECDsa recipient also turns on the integrity packet;
// with two or more rings it stays off.
if (pkr.Length == 1) {
compressAlgorithm = GetPreferredCompression(pkr[0].GetPublicKey());
encAlgorithm = GetPreferredCipher(pkr[0].GetPublicKey());
if(pkr[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa) || pkr[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.EC)) {
integrityPacket = true;
}
}
LogFormatted(StringTable.Get(1487029748), encAlgorithm.ToString());
PgpEncryptedDataGenerator cPk = new PgpEncryptedDataGenerator(encAlgorithm, integrityPacket, new SecureRandom());
foreach (PgpPublicKeyRing _pkr in pkr) {
// The method added is for the key GetEncryptionKey selects from the ring, and the log records that
// key's ID rather than the ring's.
PgpPublicKey key = GetEncryptionKey(_pkr);
cPk.AddMethod(key);
LogFormatted(StringTable.Get(1487030638), KeyPairInformation.KeyIdToHex(key.KeyId).ToString());
}
// Every key pair held in keyPairs is also added as a recipient, so the message can be opened with
// any of those private keys as well as with the given rings' keys.
foreach (KeyPairInformation _skr in keyPairs) {
PgpPublicKey key = GetEncryptionKey(_skr.PublicRing);
cPk.AddMethod(key);
LogFormatted(StringTable.Get(1487029568), KeyPairInformation.KeyIdToHex(key.KeyId).ToString());
}
// Passing a 1 << 20 (1,048,576-byte) buffer makes the generator write partial-length packets of up
// to that size, so the total length does not have to be known in advance.
Stream output = cPk.Open(eOut, new byte[1 << 20]);
try {
// The string is encoded as UTF-8, and the literal packet below is marked as text.
using (MemoryStream inputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputData.ToCharArray()))) {
PgpCompressedDataGenerator dGen = new PgpCompressedDataGenerator(compressAlgorithm);
PgpLiteralDataGenerator LData = new PgpLiteralDataGenerator();
// Without compression the literal packet goes straight into the encrypted stream; otherwise it is
// written into a compressed-data packet opened on the encrypted stream. The using block ends the
// literal packet before the compressed packet is finished.
if (compressAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed)) {
using (Stream pOut = LData.Open(output, (char)PgpLiteralDataGenerator.Text,
StringTable.Get(1487029323), DateTime.UtcNow, new byte[1 << 20])) {
PgpConversionHelper.CopyStream(inputStream, pOut);
}
LogMessage(StringTable.Get(1487029640));
} else {
using (Stream pOut = LData.Open(dGen.Open(output), PgpLiteralDataGenerator.Text, StringTable.Get(1487029323), DateTime.UtcNow, new byte[1 << 20])) {
PgpConversionHelper.CopyStream(inputStream, pOut);
}
LogFormatted(StringTable.Get(1487029670), compressAlgorithm.ToString());
}
// Finishes the compressed packet before the encrypted stream is disposed in the finally, so the
// compressed data ends inside the encryption.
dGen.Close();
}
}
finally {
// Disposing the encrypted stream writes its last packet, and the integrity packet when it is
// enabled. eOut is closed only after this, so the armor footer follows the complete ciphertext.
if (output != null) output.Dispose();
}
} finally {
eOut.Close();
}
// Runs only after both streams are closed, so the returned text includes the armor footer.
return PgpConversionHelper.MemoryStreamToString(sw);
} catch (PgpException e) {
// Only PgpException is converted through ToPgpException; other exceptions propagate unchanged.
throw PgpConversionHelper.ToPgpException(e);
} finally {
PgpConversionHelper.CloseQuietly(sw);
}
}
/**
* Encrypt string for public keys
*
* @params string, PgpPublicKey[]
* @return encrypted string
*/
private string EncryptToArmoredKeys(string inputData, PgpPublicKey[] pkr) {
// Works like EncryptToArmoredKeyRings but takes public keys directly. Each given key is added
// exactly as passed, without GetEncryptionKey choosing a key, so callers supply the encryption key
// itself.
MemoryStream sw = new MemoryStream();
try {
Stream outputStream = sw;
ArmoredOutputStream eOut = new ArmoredOutputStream(outputStream);
try {
SetArmorHeaders(eOut);
CompressionAlgorithmTag compressAlgorithm = PgpConversionHelper.ParseCompressionAlgorithm(Compression.ToString());
SymmetricKeyAlgorithmTag encAlgorithm = PgpConversionHelper.ParseSymmetricKeyAlgorithm(Cypher.ToString());
bool integrityPacket = false;
if (pkr.Length == 1) {
compressAlgorithm = GetPreferredCompression(pkr[0]);
encAlgorithm = GetPreferredCipher(pkr[0]);
// As in the key-ring variant, only a single EC or ECDsa recipient forces the integrity packet.
if(pkr[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa) || pkr[0].Algorithm.Equals(PublicKeyAlgorithmTag.EC)) {
integrityPacket = true;
}
}
LogFormatted(StringTable.Get(1487029748), encAlgorithm.ToString());
PgpEncryptedDataGenerator cPk = new PgpEncryptedDataGenerator(encAlgorithm, integrityPacket, new SecureRandom());
foreach (PgpPublicKey _pkr in pkr) {
cPk.AddMethod(_pkr);
LogFormatted(StringTable.Get(1487030638), KeyPairInformation.KeyIdToHex(_pkr.KeyId).ToString());
}
foreach (KeyPairInformation _skr in keyPairs) {
PgpPublicKey key = GetEncryptionKey(_skr.PublicRing);
cPk.AddMethod(key);
LogFormatted(StringTable.Get(1487029568), KeyPairInformation.KeyIdToHex(key.KeyId).ToString());
}
Stream output = cPk.Open(eOut, new byte[1 << 20]);
try {
using (MemoryStream inputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputData.ToCharArray()))) {
PgpCompressedDataGenerator dGen = new PgpCompressedDataGenerator(compressAlgorithm);
PgpLiteralDataGenerator LData = new PgpLiteralDataGenerator();
if (compressAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed)) {
using (Stream pOut = LData.Open(output, (char)PgpLiteralDataGenerator.Text,
StringTable.Get(1487029323), DateTime.UtcNow, new byte[1 << 20])) {
PgpConversionHelper.CopyStream(inputStream, pOut);
}
LogMessage(StringTable.Get(1487030670));
} else {
using (Stream pOut = LData.Open(dGen.Open(output), PgpLiteralDataGenerator.Text, StringTable.Get(1487029323)
, DateTime.UtcNow, new byte[1 << 20])) {
PgpConversionHelper.CopyStream(inputStream, pOut);
}
LogFormatted(StringTable.Get(1487029670), compressAlgorithm.ToString());
}
dGen.Close();
}
}
finally {
if (output != null) output.Dispose();
}
} finally {
eOut.Close();
}
return PgpConversionHelper.MemoryStreamToString(sw);
} catch (PgpException e) {
throw PgpConversionHelper.ToPgpException(e);
} finally {
PgpConversionHelper.CloseQuietly(sw);
}
}
/**
* Encrypt a stream with old format packets
*
* @params Stream, string, PgpPublicKey[], Stream, bool
* @return void
*/
internal void InternalEncryptStreamPgp2x(Stream inputStream,
string outputEncryptedFilename,
PgpPublicKey[] publickeys,
Stream encryptedOut,
bool useArmour) {
// Old-format packets with definite lengths need the whole input in memory. The data is copied into
// encBOut, wrapped as a literal packet in bOut, and only then encrypted using bOut's size. A null
// or empty file name is replaced by a default name from the string table, and the substitution is
// logged.
if (outputEncryptedFilename == null || string.Empty.Equals(outputEncryptedFilename)) {
LogFormatted(StringTable.Get(1487030693), StringTable.Get(1487030010));
outputEncryptedFilename = StringTable.Get(1487030010);
}
// new_encryptedOut keeps the caller's stream while out_7 becomes the armor wrapper; without armor,
// out_7 is the caller's stream itself and is not closed here.
Stream new_encryptedOut = Stream.Null;
Stream out_7 = encryptedOut;
if (useArmour) {
LogMessage(StringTable.Get(1487029419));
new_encryptedOut = out_7;
out_7 = new ArmoredOutputStream(new_encryptedOut);
SetArmorHeaders(out_7);
}
// The cipher is fixed to IDEA here. The Cypher and Compression settings and the key preferences
// are not consulted, and no compression layer is added.
SymmetricKeyAlgorithmTag encAlgorithm = SymmetricKeyAlgorithmTag.Idea;
bool oldFormat = true;
LogFormatted(StringTable.Get(1487029748), encAlgorithm.ToString());
// The true flag selects old-format packet headers, and no integrity packet is requested.
PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(encAlgorithm, new SecureRandom(), oldFormat);
foreach (PgpPublicKey publickey in publickeys) {
encGen.AddMethod(publickey);
LogFormatted(StringTable.Get(1487030638), KeyPairInformation.KeyIdToHex(publickey.KeyId).ToString());
}
foreach (KeyPairInformation _skr in keyPairs) {
PgpPublicKey key = GetEncryptionKey(_skr.PublicRing);
encGen.AddMethod(key);
LogFormatted(StringTable.Get(1487029568), KeyPairInformation.KeyIdToHex(key.KeyId).ToString());
}
MemoryStream encBOut = new MemoryStream();
PgpConversionHelper.CopyStream(inputStream, encBOut);
PgpLiteralDataGenerator LData = new PgpLiteralDataGenerator(oldFormat);
MemoryStream bOut = new MemoryStream();
// encBOut.Position equals the number of bytes copied into the fresh stream, so it is used as the
// literal body length; for example, a 500-byte input gives a literal packet that declares 500
// bytes.
using (Stream pOut = LData.Open(bOut, GetContentTypeCode(), outputEncryptedFilename, encBOut.Position, DateTime.UtcNow)) {
PgpConversionHelper.WriteMemoryStream(pOut, encBOut);
}
// bOut.Position is the full literal packet size, header included, and becomes the declared length
// of the encrypted packet.
using (Stream cosEncrypt = encGen.Open(out_7, bOut.Position)) {
PgpConversionHelper.WriteMemoryStream(cosEncrypt, bOut);
}
// Closing the armor wrapper created here writes its footer; in the unarmored case the caller's
// stream is left open.
if (useArmour) {
PgpConversionHelper.CloseQuietly(out_7);
}
}
/**
* Encrypt a stream
*
* @params Stream, string, PgpPublicKey[], Stream, bool, bool, bool
* @return void
*/
internal void EncryptStreamWithOptions(Stream inputStream,
string outputEncryptedFilename,
PgpPublicKey[] publickey,
Stream encryptedOut,
bool useArmour,
bool integrityProtection,
bool useAdh) {
// Runs on the input for both paths. When legacyMode is set, the call goes to the old-format path,
// which ignores integrityProtection, useAdh and the compression setting.
this.ProbeStreamPosition(inputStream);
if (legacyMode)
{
InternalEncryptStreamPgp2x(inputStream, outputEncryptedFilename, publickey, encryptedOut, useArmour);
return;
}
if (outputEncryptedFilename == null || string.Empty.Equals(outputEncryptedFilename)) {
LogFormatted(StringTable.Get(1487030693), StringTable.Get(1487030010));
outputEncryptedFilename = StringTable.Get(1487030010);
}
Stream new_encryptedOut = Stream.Null;
Stream out_7 = encryptedOut;
if (useArmour) {
LogMessage(StringTable.Get(1487029419));
new_encryptedOut = out_7;
out_7 = new ArmoredOutputStream(new_encryptedOut);
SetArmorHeaders(out_7);
}
CompressionAlgorithmTag compressAlgorithm = PgpConversionHelper.ParseCompressionAlgorithm(Compression.ToString());
SymmetricKeyAlgorithmTag encAlgorithm = PgpConversionHelper.ParseSymmetricKeyAlgorithm(Cypher.ToString());
// The caller's integrityProtection flag can only be raised here, never lowered: a single EC or
// ECDsa recipient forces it on.
if (publickey.Length == 1)
{
compressAlgorithm = GetPreferredCompression(publickey[0]);
encAlgorithm = GetPreferredCipher(publickey[0]);
if (publickey[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa) || publickey[0].Algorithm.Equals(PublicKeyAlgorithmTag.EC)) {
integrityProtection = true;
}
}
LogFormatted(StringTable.Get(1487029748), encAlgorithm.ToString());
PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(encAlgorithm, integrityProtection, new SecureRandom());
foreach (PgpPublicKey key in publickey) {
encGen.AddMethod(key);
LogKeyId(StringTable.Get(1487030638), key.KeyId);
}
foreach (KeyPairInformation _skr in keyPairs)
{
PgpPublicKey key = GetEncryptionKey(_skr.PublicRing);
encGen.AddMethod(key);
LogFormatted(StringTable.Get(1487029568), KeyPairInformation.KeyIdToHex(key.KeyId).ToString());
}
// With useAdh, a marker packet is written directly to the output, after any armor header and
// outside the encryption. The flush pushes it out before encGen starts writing to the same stream.
if (useAdh) {
BcpgOutputStream bOut = new BcpgOutputStream(out_7);
WriteMarkerPacket(bOut);
bOut.Flush();
}
Stream cOut = encGen.Open(out_7, new byte[1 << 20]);
try {
// comData is created in both branches but is opened only when compression is used.
PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compressAlgorithm);
PgpLiteralDataGenerator lData = null;
Stream literalOut = null;
try {
lData = new PgpLiteralDataGenerator();
if (compressAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed)) {
// The literal packet takes its format from GetContentTypeCode and its name from
// outputEncryptedFilename, and it is stamped with the current UTC time.
using (literalOut = lData.Open(cOut, GetContentTypeCode(), outputEncryptedFilename, DateTime.UtcNow, new byte[1 << 20])) {
PgpConversionHelper.CopyStream(inputStream, literalOut);
}
LogMessage(StringTable.Get(1487029640));
} else {
using (literalOut = lData.Open(comData.Open(cOut), GetContentTypeCode(), outputEncryptedFilename, DateTime.UtcNow, new byte[1 << 20])) {
PgpConversionHelper.CopyStream(inputStream, literalOut);
}
LogFormatted(StringTable.Get(1487029670), compressAlgorithm.ToString());
}
} finally {
// lData.Close ends the literal packet even if copying throws. comData.Close then finishes the
// compressed packet, and the encrypted stream is disposed last, in the outer finally.
if (lData != null) lData.Close();
}
comData.Close();
} finally {
if (cOut != null) cOut.Dispose();
}
if (useArmour) {
PgpConversionHelper.CloseQuietly(out_7);
}
}
/**
* Sign and encrypt a stream
*
* @params Stream, string, Stream, string, string, Stream[], Stream, DateTime, bool, bool
* @return void
*/
private void EncryptFileWithOptions(Stream inputStream,
String inputFilename,
Stream privateKeyStream,
String privateKeyPassword,
String password,
Stream[] publicKeys,
Stream encryptedOut,
DateTime opStart,
bool armoredOut,
bool integrityProtection) {
// Delegates with useAdh set to false, so this path does not write a marker packet; in the
// non-legacy path opStart becomes the literal data's modification time.
SignAndEncryptFileForKeyStreams(inputStream,
inputFilename,
privateKeyStream,
privateKeyPassword,
password,
publicKeys,
encryptedOut,
opStart,
armoredOut,
integrityProtection,
false);
}
/**
* Encrypt a stream together with a detached signature, reading the public keys from streams
*
* @params Stream, string, Stream, string, Stream[], Stream, DateTime, bool
* @return void
*/
private void EncryptForKeyStreams(Stream inputStream,
String inputFilename,
Stream privateKeyStream,
String privateKeyPassword,
Stream[] publicKeys,
Stream encryptedOut,
DateTime opStart,
bool armoredOut) {
// Reads one encryption key per stream, keeping their order, then signs and encrypts through the
// old-format detached-signature path.
PgpPublicKey[] pubkeys = new PgpPublicKey[publicKeys.Length];
for (int i = 0; i < publicKeys.Length; i++)
{
pubkeys[i] = ReadEncryptionKey(publicKeys[i]);
}
EncryptWithDetachedSignature(inputStream,
inputFilename,
privateKeyStream,
privateKeyPassword,
pubkeys,
encryptedOut,
opStart,
armoredOut);
}
/**
* Encrypt a stream together with a detached signature, using old format packets
*
* @params Stream, string, Stream, string, PgpPublicKey[], Stream, DateTime, bool
* @return void
*/
private void EncryptWithDetachedSignature(Stream inputStream,
String inputFilename,
Stream privateKeyStream,
String privateKeyPassword,
PgpPublicKey[] publicKeys,
Stream encryptedOut,
DateTime opStart,
bool armoredOut) {
// Builds an old-format message whose encrypted body holds a signature packet followed by a literal
// packet, all with definite lengths. For this, the input, the literal packet and the signature are
// each buffered in memory first. IDEA is fixed as the cipher, and no compression is applied.
Stream new_encryptedOut = Stream.Null;
if (armoredOut) {
LogMessage(StringTable.Get(1487029419));
new_encryptedOut = encryptedOut;
encryptedOut = new ArmoredOutputStream(new_encryptedOut);
SetArmorHeaders(encryptedOut);
}
MemoryStream dataOut = new MemoryStream();
PgpConversionHelper.CopyStream(inputStream, dataOut);
PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Idea, new SecureRandom(), true);
foreach (PgpPublicKey publicKey in publicKeys) {
encGen.AddMethod(publicKey);
LogFormatted(StringTable.Get(1487030761), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
}
foreach (KeyPairInformation _skr in keyPairs) {
PgpPublicKey key = GetEncryptionKey(_skr.PublicRing);
encGen.AddMethod(key);
LogFormatted(StringTable.Get(1487029568), KeyPairInformation.KeyIdToHex(key.KeyId));
}
// The literal body length is dataOut.Position, the number of input bytes copied above.
PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator(true);
MemoryStream literalBuffer = new MemoryStream();
using (Stream literalOut = lData.Open(literalBuffer, GetContentTypeCode(), inputFilename, dataOut.Position, DateTime.UtcNow)) {
PgpConversionHelper.WriteMemoryStream(literalOut, dataOut);
}
MemoryStream signatureOut = new MemoryStream();
// The signature is computed over the buffered input bytes rather than over the literal packet, and
// DetachedSignStream writes it into signatureOut.
DetachedSignStream(PgpConversionHelper.TrimToPosition(dataOut), privateKeyStream, privateKeyPassword, signatureOut, false);
byte[] signature = signatureOut.ToArray();
// rewrite the packet header with a two-byte length
signatureOut = new MemoryStream();
// Rewrites the old-format signature packet header from a one-byte length to a two-byte length:
// setting bit 0 of the tag byte changes the length type, and the inserted zero becomes the high
// byte. Example: a 0x88 tag followed by 0x9C becomes 0x89 0x00 0x9C. A header that already uses a
// longer length type is kept as it is.
if ((signature[0] & 3) == 0) {
signatureOut.WriteByte((byte)(signature[0] | 1));
signatureOut.WriteByte((byte)0);
signatureOut.WriteByte(signature[1]);
signatureOut.Write(signature, 2, signature.Length - 2);
} else {
signatureOut.Write(signature, 0, signature.Length);
}
// The declared length is the sum of both buffers; for example, a rewritten 159-byte signature plus
// a 520-byte literal packet declares 679 bytes. The signature is written first, so a reader meets
// it before the data.
using (Stream cOut = encGen.Open(encryptedOut, signatureOut.Position + literalBuffer.Position)) {
PgpConversionHelper.WriteMemoryStream(cOut, signatureOut);
PgpConversionHelper.WriteMemoryStream(cOut, literalBuffer);
}
if (armoredOut) {
PgpConversionHelper.CloseQuietly(encryptedOut);
}
}
/**
* Sign and encrypt a stream, reading the public keys from streams
*
* @params Stream, string, Stream, string, string, Stream[], Stream, DateTime, bool, bool, bool
* @return void
*/
private void SignAndEncryptFileForKeyStreams(Stream inputStream,
String inputFilename,
Stream privateKeyStream,
String privateKeyPassword,
String password,
Stream[] publicKeys,
Stream encryptedOut,
DateTime opStart,
bool armoredOut,
bool integrityProtection,
bool useAdh) {
// Converts each key stream with ReadEncryptionKey, keeping their order, and passes the resulting
// array on with all other arguments unchanged.
PgpPublicKey[] pubkeys = new PgpPublicKey[publicKeys.Length];
for (int i = 0; i < publicKeys.Length; i++)
{
pubkeys[i] = ReadEncryptionKey(publicKeys[i]);
}
InternalSignAndEncryptStream(inputStream,
inputFilename,
privateKeyStream,
privateKeyPassword,
password,
pubkeys,
encryptedOut,
opStart,
armoredOut,
integrityProtection,
useAdh);
}
/**
* Sign and encrypt a stream
*
* @params Stream, string, Stream, string, string, PgpPublicKey[], Stream, DateTime, bool, bool, bool
* @return void
*/
private void InternalSignAndEncryptStream(Stream inputStream,
String inputFilename,
Stream privateKeyStream,
String privateKeyPassword,
String password,
PgpPublicKey[] publicKeys,
Stream encryptedOut,
DateTime opStart,
bool armoredOut,
bool integrityProtection,
bool useAdh) {
// Produces a one-pass signed message: a one-pass signature header, the literal data, then the
// final signature. These sit inside the compressed packet when compression is used, and always
// inside the encrypted packet. In legacyMode the old-format detached-signature path is used
// instead, which ignores password, integrityProtection and useAdh.
this.ProbeStreamPosition(inputStream);
if (legacyMode) {
EncryptWithDetachedSignature(inputStream,
inputFilename,
privateKeyStream,
privateKeyPassword,
publicKeys,
encryptedOut,
opStart,
armoredOut);
return;
}
// Only the file-name part goes into the literal packet; for example, dir/q1.txt is stored as
// q1.txt.
String filenameOnly = Path.GetFileName(inputFilename);
PgpSignatureGenerator sGen = null;
// The secret key is read before anything is written, so a failure here leaves the output
// untouched.
PgpSecretKey pgpSecretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
Stream new_encryptedOut = Stream.Null;
Stream tmp = encryptedOut;
if (armoredOut) {
LogMessage(StringTable.Get(1487029419));
new_encryptedOut = tmp;
tmp = new ArmoredOutputStream(new_encryptedOut);
SetArmorHeaders(tmp);
}
if (useAdh) {
BcpgOutputStream bOut = new BcpgOutputStream(tmp);
WriteMarkerPacket(bOut);
bOut.Flush();
}
CompressionAlgorithmTag compressAlgorithm = PgpConversionHelper.ParseCompressionAlgorithm(Compression.ToString());
SymmetricKeyAlgorithmTag encAlgorithm = PgpConversionHelper.ParseSymmetricKeyAlgorithm(Cypher.ToString());
if (publicKeys.Length == 1) {
compressAlgorithm = GetPreferredCompression(publicKeys[0]);
encAlgorithm = GetPreferredCipher(publicKeys[0]);
if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.EC)) {
integrityProtection = true;
}
}
LogFormatted(StringTable.Get(1487029748), encAlgorithm.ToString());
PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(encAlgorithm, integrityProtection, new SecureRandom());
// A non-empty password adds a passphrase method, so the session key can be recovered either with
// the password or with any recipient's private key.
if (password != null && !string.Empty.Equals(password)) {
LogMessage(StringTable.Get(1487030280));
encGen.AddMethod(password.ToCharArray());
}
foreach (PgpPublicKey publicKey in publicKeys) {
LogFormatted(StringTable.Get(1487030320), KeyPairInformation.KeyIdToHex(publicKey.KeyId).ToString());
encGen.AddMethod(publicKey);
}
foreach (KeyPairInformation _skr in keyPairs) {
PgpPublicKey key = GetEncryptionKey(_skr.PublicRing);
encGen.AddMethod(key);
LogFormatted(StringTable.Get(1487029568), KeyPairInformation.KeyIdToHex(key.KeyId).ToString());
}
Stream cOut = encGen.Open(tmp, new byte[1 << 20]);
try {
// The secret key is unlocked with its password, and the hash comes from the Hash setting.
// BinaryDocument makes the signature cover the bytes exactly as read.
PgpPrivateKey pgpPrivKey = PgpConversionHelper.ExtractPrivateKey(pgpSecretKey, privateKeyPassword);
sGen = new PgpSignatureGenerator(pgpSecretKey.PublicKey.Algorithm, PgpConversionHelper.ParseHashAlgorithm(Hash.ToString()));
sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);
// Only the first user ID is used, because the loop breaks after one pass; it becomes a hashed
// signer-user-id subpacket. A key without user IDs gets no hashed subpackets.
foreach (string str in pgpSecretKey.PublicKey.GetUserIds()) {
PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
spGen.SetSignerUserId(false, str);
LogFormatted(StringTable.Get(1487030360), str);
sGen.SetHashedSubpackets(spGen.Generate());
break;
}
PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compressAlgorithm);
var pgpLiteralDataGenerator = new PgpLiteralDataGenerator();
Stream literalOut = null;
Stream compressedOut = null;
// The one-pass header must precede the literal packet in the same layer, so in the compressed case
// it goes into compressedOut rather than cOut; false marks it as not nested.
if (compressAlgorithm == (CompressionAlgorithmTag.Uncompressed)) {
LogMessage(StringTable.Get(1487030395));
sGen.GenerateOnePassVersion(false).Encode(cOut);
// Here the modification time is opStart rather than the current time, and 65,536-byte partial
// packets are used.
literalOut = pgpLiteralDataGenerator.Open(cOut, GetContentTypeCode(), filenameOnly, opStart, new byte[1 << 16]);
} else {
LogFormatted(StringTable.Get(1487030413), compressAlgorithm.ToString());
compressedOut = comData.Open(cOut);
sGen.GenerateOnePassVersion(false).Encode(compressedOut);
literalOut = pgpLiteralDataGenerator.Open(compressedOut, GetContentTypeCode(), filenameOnly, opStart, new byte[1 << 16]);
}
byte[] stuff;
int result;
LogFormatted(StringTable.Get(1487030442), filenameOnly);
using (Stream pOut = literalOut) {
stuff = new byte[1 << 16];
// Each chunk read is written to the literal packet and fed to the signature hash in the same pass,
// so the input is read only once.
while ((result = inputStream.Read(stuff, 0, stuff.Length)) > 0) {
literalOut.Write(stuff, 0, result);
sGen.Update(stuff, 0, result);
}
}
// After the literal packet ends, the final signature is encoded into the same layer as its
// one-pass header. The compressed stream is flushed before comData.Close finishes it.
pgpLiteralDataGenerator.Close();
if (compressedOut == null) {
sGen.Generate().Encode(cOut);
} else {
sGen.Generate().Encode(compressedOut);
compressedOut.Flush();
}
comData.Close();
}
finally {
// The encrypted stream is disposed after the compressed packet is finished, and encGen and the
// armor wrapper close after it, keeping the inner-to-outer order.
if (cOut != null) cOut.Dispose();
}
encGen.Close();
if (armoredOut) {
PgpConversionHelper.CloseQuietly(tmp);
}
}
/**
* Sign and encrypt a stream for a single public key stream
*
* @params Stream, string, Stream, string, string, Stream, Stream, DateTime, bool
* @return void
*/
private void SignAndEncryptSingleKey(Stream inputStream,
String inputFilename,
Stream privateKeyStream,
String privateKeyPassword,
String password,
Stream publicKey,
Stream encryptedOut,
DateTime opStart,
bool armoredOut) {
// Wraps the single key stream in a one-element array and goes through SignAndEncryptForKeyStreams.
Stream[] publicKeys = new Stream[1];
publicKeys[0] = publicKey;
SignAndEncryptForKeyStreams(inputStream,
inputFilename,
privateKeyStream,
privateKeyPassword,
password,
publicKeys,
encryptedOut,
opStart,
armoredOut);
}
/**
* Sign and encrypt a stream, reading the public keys from streams
*
* @params Stream, string, Stream, string, string, Stream[], Stream, DateTime, bool
* @return void
*/
private void SignAndEncryptForKeyStreams(Stream inputStream,
String inputFilename,
Stream privateKeyStream,
String privateKeyPassword,
String password,
Stream[] publicKeys,
Stream encryptedOut,
DateTime opStart,
bool armoredOut) {
// Converts the key streams the same way as SignAndEncryptFileForKeyStreams, but hands them to
// InternalSignAndEncryptStreamV3, with no integrity or marker arguments.
PgpPublicKey[] pubkeys = new PgpPublicKey[publicKeys.Length];
for (int i = 0; i < publicKeys.Length; i++) {
pubkeys[i] = ReadEncryptionKey(publicKeys[i]);
}
InternalSignAndEncryptStreamV3(inputStream,
inputFilename,
privateKeyStream,
privateKeyPassword,
password,
pubkeys,
encryptedOut,
opStart,
armoredOut);
}
}
}
