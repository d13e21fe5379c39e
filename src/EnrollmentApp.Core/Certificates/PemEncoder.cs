using Org.BouncyCastle.Utilities.IO.Pem;
using System.Collections.Generic;
using System.IO;

namespace EnrollmentApp.Core.Certificates;

/// <summary>
/// Constants for PEM object types
/// </summary>
public static class PemTypes
{
    /// <summary>
    /// Represents a Certificate Request PEM type.
    /// </summary>
    public static readonly string CertificateRequest = "CERTIFICATE REQUEST";
    
    /// <summary>
    /// Represents a Certificate PEM type.
    /// </summary>
    public static readonly string Certificate = "CERTIFICATE";
}

/// <summary>
/// PEM encoding utilities.
/// </summary>
public static class PemEncoder
{
    /// <summary>
    /// Encodes the specified <paramref name="content"/> in PEM format.
    /// </summary>
    /// <param name="type">Type of the encoded PEM object.</param>
    /// <param name="content">The binary content.</param>
    /// <returns><paramref name="content"/> encoded in PEM format.</returns>
    public static string Encode(string type, byte[] content)
    {
        // BouncyCastle takes care of the PEM formatting
        PemObject pemObj = new PemObject(type, content);
        // StringWriter keeps its buffer after Close, so the ToString below still returns the
        // written PEM text.
        using (StringWriter stringWriter = new StringWriter())
        {
            using (PemWriter pemWriter = new PemWriter(stringWriter))
            {
                pemWriter.WriteObject(pemObj);
                stringWriter.Close();

                return stringWriter.ToString();
            }
        }
    }

    /// <summary>
    /// Decodes the specified PEM formatted <paramref name="content"/>.
    /// </summary>
    /// <param name="content">The PEM content.</param>
    /// <returns>The decoded content array.</returns>
    public static IList<byte[]> Decode(string content)
    {
        // Contents are returned in input order with the PEM type and headers dropped, so
        // certificates and requests are not told apart. If the reader finds no object, the list is
        // empty.
        using (StringReader stringReader = new StringReader(content))
        {
            using (PemReader pemReader = new PemReader(stringReader))
            {
                List<byte[]> data = new List<byte[]>();
                PemObject obj = null;
                
                do
                {
                    obj = pemReader.ReadPemObject();
                    if (obj == null)
                        break;
                    
                    data.Add(obj.Content);
                } while (obj != null);

                return data;
            }
        }
    }

    /// <summary>
    /// Decodes the specified PEM formatted <paramref name="content"/> and combines the result in a single array.
    /// </summary>
    /// <param name="content">The PEM content.</param>
    /// <returns><paramref name="content"/>, decoded and combined.</returns>
    public static byte[] DecodeCombined(string content)
    {
        // Contents are concatenated with no boundaries kept. For example, blocks of 3 and 5 bytes
        // give an 8-byte array with the second block starting at offset 3. If no object is found,
        // the array is empty.
        using (StringReader stringReader = new StringReader(content))
        {
            using (PemReader pemReader = new PemReader(stringReader))
            {
                List<byte[]> data = new List<byte[]>();
                int combinedLength = 0;
                PemObject obj = null;
                
                do
                {
                    obj = pemReader.ReadPemObject();
                    if (obj == null)
                        break;

                    combinedLength += obj.Content.Length;
                    data.Add(obj.Content);
                } while (obj != null);
                
                // combinedLength is the sum computed above, so the copy loop fills the array
                // exactly.
                byte[] combinedData = new byte[combinedLength];
                int offset = 0;
                foreach (byte[] blob in data)
                {
                    System.Buffer.BlockCopy(blob, 0, combinedData, offset, blob.Length);
                    offset += blob.Length;
                }

                return combinedData;
            }
        }
    }
}
