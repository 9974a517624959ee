#pragma warning disable 1591 // publik kommentarer

using System.Security.Cryptography;


namespace HydraFlash
{
}
