/// <summary>
/// Builds a set of key values and caches it: Generate takes the parts from CreateKeyParts, stores
/// row 0 as modulus, generator and public value and row 1 as the secret, then returns that array,
/// which GetParameters also returns until the next Generate replaces it; before any Generate it
/// returns null.
/// </summary>
internal sealed class ElGamalParameterSource{private BigInteger[][] parameters;public ElGamalParameterSource(){}public BigInteger[][] GetParameters(){return parameters;}
public BigInteger[][] Generate(int bits){KeyParts parts=CreateKeyParts(bits);parameters=new BigInteger[2][];parameters[0]=new BigInteger[3];parameters[0][0]=parts.Primary;parameters[0][1]=parts.Secondary;
parameters[0][2]=parts.Tertiary;parameters[1]=new BigInteger[1];parameters[1][0]=parts.Quaternary;return parameters;}
private KeyParts CreateKeyParts(int bits){BigInteger order=BigInteger.fc(bits-1);BigInteger modulus=BigInteger.fc(bits);BigInteger generator,squareCheck,orderCheck;
// Candidates are redrawn until neither check value equals 1.
do{generator=BigInteger.a(bits-1);squareCheck=generator.a(new BigInteger(2u),modulus);orderCheck=generator.a(order,modulus);}while(squareCheck==1u||orderCheck==1u);
// The secret is redrawn until it is below modulus minus 1.
BigInteger secret;do{secret=BigInteger.a(bits);}while(secret>=modulus-(BigInteger)1);BigInteger publicValue=generator.a(secret,modulus);
KeyParts parts=default(KeyParts);parts.Primary=modulus;parts.Secondary=generator;parts.Quaternary=secret;parts.Tertiary=publicValue;return parts;}
/// <summary>
/// Tertiary holds the public value and Quaternary the secret.
/// </summary>
private struct KeyParts{public BigInteger Primary;public BigInteger Secondary;public BigInteger Tertiary;public BigInteger Quaternary;}}
