/*
 * Reads a .NET module from disk with Mono.Cecil and writes one JSON line per method that has a
 * body, then a JSON summary and a one-line console result. Main walks every type, nested types
 * included, and records each method's name, token, parameters and instructions while counting
 * ldstr instructions. SHA-256 hashes taken before and after reading show whether the assembly file
 * changed. The completeness flag and the exit code depend on that check and on any per-method
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Mono.Cecil;
using Mono.Cecil.Cil;

internal static class CecilLiteralInspector {
    /// <summary>
    /// Depth-first walk: each type is yielded before its nested types, at any nesting depth, so
    /// output order follows the declaration nesting.
    /// </summary>
    private static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> input) {
        foreach (TypeDefinition t in input) {
            yield return t;
            foreach (TypeDefinition n in Types(t.NestedTypes)) yield return n;
        }
    }

    private static string Sha(string path) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            // BitConverter produces dash-separated byte pairs such as "AB-CD"; removing the dashes
            // and lowercasing gives a 64-character lowercase hex string.
            string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            return hash.ToLowerInvariant();
        }
    }

    private static int Main(string[] args) {
        // Invariant culture keeps number formatting in the console output independent of the
        // machine's locale.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
        // Exit codes: 2 for wrong argument count, 4 for any exception outside per-method handling,
        // 3 when finished with method errors or a changed file, 0 otherwise.
        if (args.Length != 3) {
            Console.Error.WriteLine("assembly_path methods_jsonl summary_json");
            return 2;
        }

        JavaScriptSerializer serializer = new JavaScriptSerializer {
            MaxJsonLength = int.MaxValue,
            RecursionLimit = 256
        };

        int methodCount = 0;
        int ldstrCount = 0;
        List<object> errors = new List<object>();

        try {
            string assembly = Path.GetFullPath(args[0]);
            string assemblyHashBefore = Sha(assembly);
            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(assembly));

            // InMemory reads the whole file into memory before parsing, and symbol files are not
            // loaded.
            using (ModuleDefinition module = ModuleDefinition.ReadModule(assembly, new ReaderParameters {
                AssemblyResolver = resolver,
                InMemory = true,
                ReadSymbols = false
            })) {
                // CreateNew throws if the file already exists; that reaches the outer catch and
                // returns 4 instead of overwriting.
                using (FileStream outputFile = new FileStream(args[1], FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                using (StreamWriter output = new StreamWriter(outputFile, new UTF8Encoding(false))) {
                    foreach (TypeDefinition type in Types(module.Types)) {
                        foreach (MethodDefinition method in type.Methods) {
                            if (!method.HasBody) continue;
                            // A failing method is recorded in errors and enumeration continues;
                            // the counters are only incremented after its line has been written.
                            try {
                                var instructions = method.Body.Instructions;
                                var record = new {
                                    full_name = method.FullName,
                                    token = method.MetadataToken.ToUInt32(),
                                    parameters = method.Parameters.Select(p => new {
                                        name = p.Name,
                                        type = p.ParameterType.FullName
                                    }).ToArray(),
                                    instructions = instructions.Select(i => new {
                                        offset = i.Offset,
                                        opcode = i.OpCode.Name,
                                        operand = i.Operand == null ? null : i.Operand.ToString()
                                    }).ToArray()
                                };
                                output.WriteLine(serializer.Serialize(record));
                                methodCount++;
                                ldstrCount += instructions.Count(i => i.OpCode == OpCodes.Ldstr);
                            } catch (Exception ex) {
                                errors.Add(new {
                                    full_name = method.FullName,
                                    exception_type = ex.GetType().FullName,
                                    message = ex.Message
                                });
                            }
                        }
                    }
                }
            }

            string assemblyHashAfter = Sha(assembly);
            // By this point the methods file is closed, so output_sha256 covers its full contents;
            // complete repeats the same test used for the exit code.
            var summary = new {
                game_binding = "CIL_DATA_INSPECTOR_1",
                assembly = assembly,
                assembly_sha256_before = assemblyHashBefore,
                assembly_sha256_after = assemblyHashAfter,
                assembly_unchanged = assemblyHashBefore == assemblyHashAfter,
                complete = errors.Count == 0 && assemblyHashBefore == assemblyHashAfter,
                methods_enumerated = methodCount,
                ldstr_instructions = ldstrCount,
                method_errors = errors,
                unity_running = false,
                output_sha256 = Sha(args[1])
            };
            using (FileStream outputFile = new FileStream(args[2], FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            using (StreamWriter output = new StreamWriter(outputFile, new UTF8Encoding(false))) {
                output.WriteLine(serializer.Serialize(summary));
            }
            Console.WriteLine("METHODS={0} LDSTR={1} COMPLETE={2} GAME_EXECUTED=FALSE", methodCount, ldstrCount, errors.Count == 0 && assemblyHashBefore == assemblyHashAfter);
            // For example, zero method errors with matching hashes returns 0, while one error or
            // differing hashes returns 3.
            return errors.Count == 0 && assemblyHashBefore == assemblyHashAfter ? 0 : 3;
        } catch (Exception ex) {
            Console.Error.WriteLine(ex.GetType().FullName + ": " + ex.Message);
            return 4;
        }
    }
}
