using System;
using System.IO;

namespace ObdavoCommon.Core
{
    public static class DeltaService
    {
        private const byte CopyRecord = 0;
        private const byte InsertRecord = 1;

        /// <summary>
        /// Escribe newFile a partir de oldFile y un delta binario: una secuencia de registros hasta el final del delta.
        ///   0, Int64 posición, Int64 cantidad = copiar esa cantidad de bytes del archivo viejo desde esa posición.
        ///   1, Int64 cantidad, bytes = insertar los bytes que siguen en el delta.
        /// </summary>
        public static void ApplyBinaryPatch(string oldFile, string deltaFile, string newFile)
        {
            using var oldStream = File.OpenRead(oldFile);
            using var reader = new BinaryReader(File.OpenRead(deltaFile));
            using var output = File.Create(newFile);

            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                switch (reader.ReadByte())
                {
                    case CopyRecord:
                        oldStream.Position = reader.ReadInt64();
                        CopyBytes(oldStream, output, reader.ReadInt64());
                        break;
                    case InsertRecord:
                        CopyBytes(reader.BaseStream, output, reader.ReadInt64());
                        break;
                    default:
                        throw new InvalidDataException("El delta contiene un registro desconocido.");
                }
            }
        }

        private static void CopyBytes(Stream source, Stream destination, long count)
        {
            byte[] buffer = new byte[81920];
            while (count > 0)
            {
                int chunk = (int)Math.Min(buffer.Length, count);
                source.ReadExactly(buffer, 0, chunk);
                destination.Write(buffer, 0, chunk);
                count -= chunk;
            }
        }
    }
}
