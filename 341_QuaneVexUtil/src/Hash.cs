/*
 * Computes hex digests of strings, single files and whole directory trees with MD5, SHA-1 or
 * SHA-256, each algorithm created through GetHashObject. Directory and file hashing go through
 * hashFiles, which streams the files into one digest, so a whole tree hashes to a single
 * comparable string. hashFilesAsDictionary hashes files one at a time and logs failures instead of
 * throwing. MultiHashFile returns the raw digest bytes of all three algorithms at once. hashFile
 * and hashFilesAsDictionary default to SHA-1, and the other helpers default to MD5.
 */
using System.Security.Cryptography;
using System.Text;
using QuaneVex.Logger;

namespace QuaneVex.Util;

public static class Hash
{
    /**
     * hash recursive the content of a directory or specific file
     * @return the full hashFile ONLY for a single file or a combined hash of all files within a directory, 
     * which can be compared with a known hash.
     */
    public static string hashPathContent(string path)
    {
        return hashPathContent(path, HashType.MD5);
    }

    public static string hashPathContent(string path, HashType hashType = HashType.MD5)
    {
        var files = new List<string>();
        // A path that names an existing file is hashed as one file. Any other path is treated as a
        // directory and walked recursively.
        if (File.Exists(path))
        {
            files.Add(path);
        }
        else
        {
            // Paths are sorted so the combined digest does not depend on the order
            // Directory.GetFiles returns them. A path that is neither a file nor a directory
            // throws here.
            files.AddRange(Directory.GetFiles(path, "*", SearchOption.AllDirectories).OrderBy(p => p).ToList());
        }
        
        return hashFiles(files, hashType);
    }

    public static byte[] hashStringAsBytes(string value)
    {
        return hashStringAsBytes(value, HashType.MD5);
    }
    
    public static byte[] hashStringAsBytes(string value, HashType hashType = HashType.MD5)
    {
        // The digest covers the Encoding.Default bytes of the string, so it matches another tool's
        // digest only when that tool encodes the text the same way.
        var buffer = System.Text.Encoding.Default.GetBytes(value);

        var hashAlgorithm = GetHashObject(hashType);

        return hashAlgorithm.ComputeHash(buffer);
    }

    public static string hashString(string value)
    {
        return hashString(value, HashType.MD5);
    }

    public static string hashString(string value, HashType hashType = HashType.MD5)
    {
        var hash = string.Empty;
        // Each byte becomes two lowercase hex digits, with a zero added below 16: byte 10 gives
        // "a", which is padded to "0a", and byte 171 gives "ab".
        foreach (var b in hashStringAsBytes(value, hashType)) {
            if (b < 16)
                hash += "0" + b.ToString("x");
            else
                hash += b.ToString("x");
        }

        return hash;
    }

    public static string hashFiles(List<string> files)
    {
        return hashFiles(files, HashType.MD5);
    }

    public static string hashFiles(List<string> files, HashType hashType = HashType.MD5)
    {
        string hash = string.Empty;

        // Every file goes into one algorithm instance, so the result equals a single digest of all
        // file contents joined in list order. An empty list yields the digest of empty input.
        using (HashAlgorithm hashAlgobject = GetHashObject(hashType))
        {
            foreach (string file in files)
            {
                // Each file is read whole into memory before it is hashed.
                var fileBuffer = File.ReadAllBytes(file);
                hashAlgobject.TransformBlock(fileBuffer, 0, fileBuffer.Length, fileBuffer, 0);
            }

            // Hash is only filled after this final block, so this call has to follow the last
            // TransformBlock.
            hashAlgobject.TransformFinalBlock(new byte[0], 0, 0);

            if (hashAlgobject.Hash != null)
            {
                // BitConverter yields "0A-1B", which becomes "0a1b", the same lowercase form that
                // hashString produces.
                hash = BitConverter.ToString(hashAlgobject.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        return hash;
    }

    /// <summary>
    /// string.Equals is an ordinal, case-sensitive comparison, and a null controllHash throws.
    /// </summary>
    public static bool validateHash(string controllHash, string testHash)
    {
        if (controllHash.Equals(testHash))
            return true;

        return false;
    }


    public static Dictionary<string, string> hashFilesAsDictionary(List<string> filesNames)
    {
        return hashFilesAsDictionary(filesNames, HashType.SHA1);
    }

    public static Dictionary<string, string> hashFilesAsDictionary(List<string> filesNames,
        HashType hashType = HashType.SHA1)
    {
        var collection = new Dictionary<string, string>();

        foreach (string fileName in filesNames)
        {
            try
            {
                // Each file gets its own digest. A failure is caught below, so one unreadable file
                // does not stop the others.
                string hashcode = hashFile(fileName, hashType);
                if (!collection.ContainsKey(hashcode))
                {
                    collection.Add(fileName, hashcode);
                }
            }
            catch (Exception ex)
            {
                SELogger.LogError("Error while hashing file '"+ fileName + "'. File has not been added to Dictionary. Error message: "+ ex.Message);
            }
        }

        return collection;
    }


    
    public static string hashFile(string filename)
    {
        return hashFile(filename, HashType.SHA1);
    }

    /// <summary>
    /// A one-element call to hashFiles, so the result is the lowercase hex digest of this file's
    /// bytes alone.
    /// </summary>
    public static string hashFile(string filename, HashType hashType = HashType.SHA1)
    {
        return hashFiles(new List<string>() { filename }, hashType);
    }

    public static MultiHashData MultiHashFile(string filename)
    {
        MultiHashData data = new MultiHashData();

        // These digests cover the raw file bytes, as hashFile does.
        var bytes = File.ReadAllBytes(filename);
        
        // Each digest is stored as raw bytes, not hex, and all three are computed from the single
        // read above.
        data.Md5FileHash = GetHashObject(HashType.MD5).ComputeHash(bytes);
        data.Sha256FileHash = GetHashObject(HashType.SHA256).ComputeHash(bytes);
        data.Sha1FileHash = GetHashObject(HashType.SHA1).ComputeHash(bytes);

        return data;
    }


    private static HashAlgorithm GetHashObject(HashType hashType)
    {
        switch (hashType)
        {
            case HashType.SHA1:
                return SHA1.Create();
            case HashType.SHA256:
                return System.Security.Cryptography.SHA256.Create();
            case HashType.MD5:
                return MD5.Create();
            default:
                // Any HashType value other than the three named ones throws.
                throw new ArgumentException();
        }
    }

    public enum HashType
    {
        MD5, 
        SHA1,
        SHA256,
    }
    
}

public class MultiHashData
{
    /// <summary>
    /// Alias for Sha256FileHash, so reading or writing it uses the same array.
    /// </summary>
    [Obsolete]
    public byte[] ShaFileHash { 
        get => Sha256FileHash;
        set => Sha256FileHash = value; 
    }
    public byte[] Md5FileHash { get; set; } = null;
    public byte[] Sha256FileHash { get; set; } = null;
    public byte[] Sha1FileHash { get; set; } = null;
}
