// Stands in for Netcode for GameObjects' IL post-processor: rewrites every [Rpc] method of Game.dll so that its body
// first asks the netcode dispatcher (NetworkBehaviour.__RpcBegin) whether to run here.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

static class Program
{
    const string Mark = "<NetcodeRpcWoven>";

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Weaver <assembly.dll> [search dirs...]"); return 2; }
        string dll = Path.GetFullPath(args[0]);
        string pdb = Path.ChangeExtension(dll, ".pdb");
        bool symbols = File.Exists(pdb);
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(dll));
        foreach (var dir in args.Skip(1)) if (Directory.Exists(dir)) resolver.AddSearchDirectory(dir);
        var rp = new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = symbols };
        if (symbols) { rp.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb)); rp.SymbolReaderProvider = new PortablePdbReaderProvider(); }
        using var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(dll)), rp);
        if (module.Types.Any(t => t.Name == Mark)) { Console.WriteLine("Weaver: " + module.Name + " is already woven"); return 0; }

        var behaviour = module.GetTypeReferences().FirstOrDefault(t => t.FullName == "Unity.Netcode.NetworkBehaviour");
        int count = 0;
        if (behaviour != null)
        {
            var begin = new MethodReference("__RpcBegin", module.TypeSystem.Boolean, behaviour) { HasThis = true };
            begin.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            begin.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
            foreach (var type in module.GetTypes())
                foreach (var method in type.Methods)
                {
                    if (!method.CustomAttributes.Any(a => a.AttributeType.FullName == "Unity.Netcode.RpcAttribute")) continue;
                    // Only static, bodiless, value-returning and generic methods are refused;
                    // NGO's post-processor also rejects an Rpc whose name does not end in Rpc and,
                    // at build time, any parameter type it cannot serialize, while here the
                    // arguments are boxed into an object array and serialized only when the Rpc is
                    // called.
                    if (method.IsStatic || !method.HasBody || method.ReturnType.MetadataType != MetadataType.Void || method.HasGenericParameters)
                    {
                        Console.Error.WriteLine("Weaver: error: " + type.FullName + "." + method.Name + " must be a void, non-generic instance method to be an Rpc");
                        return 1;
                    }
                    Weave(method, begin);
                    count++;
                }
        }
        module.Types.Add(new TypeDefinition("", Mark, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
        var wp = new WriterParameters { WriteSymbols = symbols };
        if (symbols) wp.SymbolWriterProvider = new PortablePdbWriterProvider();
        module.Write(dll, wp);
        Console.WriteLine("Weaver: " + count + " Rpc methods of " + module.Name + " now go through the netcode dispatcher");
        return 0;
    }

    // Prepends: if (!this.__RpcBegin("Name", new object[] { arg0, arg1, ... })) return;
    static void Weave(MethodDefinition method, MethodReference begin)
    {
        var body = method.Body;
        body.SimplifyMacros();
        var il = body.GetILProcessor();
        var first = body.Instructions[0];
        var code = new System.Collections.Generic.List<Instruction>
        {
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldstr, method.Name),
            il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
            il.Create(OpCodes.Newarr, method.Module.TypeSystem.Object),
        };
        for (int i = 0; i < method.Parameters.Count; i++)
        {
            var p = method.Parameters[i];
            code.Add(il.Create(OpCodes.Dup));
            code.Add(il.Create(OpCodes.Ldc_I4, i));
            code.Add(il.Create(OpCodes.Ldarg, p));
            if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) code.Add(il.Create(OpCodes.Box, p.ParameterType));
            code.Add(il.Create(OpCodes.Stelem_Ref));
        }
        code.Add(il.Create(OpCodes.Call, begin));
        code.Add(il.Create(OpCodes.Brtrue, first));
        code.Add(il.Create(OpCodes.Ret));
        foreach (var ins in code) il.InsertBefore(first, ins);
        body.OptimizeMacros();
    }
}
