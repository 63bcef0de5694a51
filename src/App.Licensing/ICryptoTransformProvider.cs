/*
 * Gets an ICryptoTransform, with one flag choosing encryption or decryption.
 */
using System.Security.Cryptography;

namespace App.Licensing
{
    internal interface ICryptoTransformProvider
    {
        ICryptoTransform GetCryptoTransform(bool encrypt);
    }
}
