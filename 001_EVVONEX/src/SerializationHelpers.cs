/*
 * Logs a label and the writer's stream position as eight hex digits to trace binary writes.
 */
using UnityEngine;
using System.IO;

public static class SerializationHelpers {
  public static void LogBinaryWriteStep( string name, BinaryWriter writer ) {
    System.Console.WriteLine("Writing {0} -> {1}",name,writer.BaseStream.Position.ToString("X8"));
  }
}
