/*
 * Rewrites a .NET assembly in place with dnlib so its dialog calls stop passing an owner window
 * and use System.Windows.Forms dialog types, or copies a saved backup back over it. On apply, Main
 * checks IsPatched, copies the dll to a timestamped .bak_ name, loads it into the shared static
 * mod, runs RemoveOwner and then SwapDialogType, and writes the result to the same path. Because
 * of that order, a parameterless ShowDialog reference that RemoveOwner creates on a Vista dialog
 * type is retargeted by SwapDialogType in the same run.
 */
using System;
using System.IO;
using System.Linq;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

class VBridgerPatch
{
    /// <summary>
    /// Only Main assigns this, so FindAsmRef, RemoveOwner and SwapDialogType must run after the
    /// load in Main.
    /// </summary>
    static ModuleDefMD mod;

    static AssemblyRef FindAsmRef(string name)
    {
        foreach (var r in mod.GetAssemblyRefs())
            if (r.Name == name) return r;
        return null;
    }

    // 是否已打过补丁: 找不到任何 GetActiveWindow 调用就算已打
    static bool IsPatched(string path)
    {
        try
        {
            var m = ModuleDefMD.Load(File.ReadAllBytes(path));
            bool found = false;
            foreach (var t in m.GetTypes())
            {
                // Only this exact type is inspected; GetActiveWindow calls elsewhere do not affect
                // the result.
                if (t.FullName != "SFB.StandaloneFileBrowserWindows") continue;
                found = true;
                foreach (var md in t.Methods)
                {
                    if (!md.HasBody) continue;
                    foreach (var ins in md.Body.Instructions)
                    {
                        var op = ins.Operand as IMethod;
                        if (op != null && op.Name == "GetActiveWindow") return false;
                    }
                }
            }
            // A build without the type is not patched, so apply goes on to report it. Any load
            // failure counts as not patched.
            return found;
        }
        catch { return false; }
    }

    // 把方法体里的 GetActiveWindow 调用连同后面的两条指令
    // (第二条是 ShowDialog(owner)) 换成一条无参的 callvirt ShowDialog()。
    static int RemoveOwner()
    {
        int done = 0;
        foreach (var t in mod.GetTypes())
        foreach (var m in t.Methods)
        {
            if (!m.HasBody) continue;
            var ins = m.Body.Instructions;
            // The bound keeps i + 2 a valid index, because each match needs the call plus two
            // following instructions.
            for (int i = 0; i + 2 < ins.Count; i++)
            {
                var opCall = ins[i].Operand as IMethod;
                if (opCall == null || opCall.Name != "GetActiveWindow") continue;

                var show = ins[i + 2].Operand as MemberRef;
                if (show == null || show.Name != "ShowDialog") continue;

                // 1) 用同一声明类型、同一返回类型建一个无参的 ShowDialog(),
                //    放在 GetActiveWindow 的位置上
                var sig = MethodSig.CreateInstance(show.MethodSig.RetType);
                var noOwner = new MemberRefUser(mod, "ShowDialog", sig, show.DeclaringType);
                // Example with i = 1: [a, call GetActiveWindow, b, callvirt ShowDialog(owner)]
                // becomes [a, callvirt ShowDialog()] after the two removals below.
                ins[i] = Instruction.Create(OpCodes.Callvirt, noOwner);

                // 2) 删掉后面两条
                ins.RemoveAt(i + 2);
                // Index i + 2 is removed first; removing i + 1 first would shift ShowDialog(owner)
                // down, and the second removal would then take the instruction after it.
                ins.RemoveAt(i + 1);

                m.Body.UpdateInstructionOffsets();
                m.Body.OptimizeMacros();
                done++;
                // Only the first match in each method is rewritten, so done counts methods, not
                // call sites.
                break;
            }
        }
        return done;
    }

    // 把对 VistaOpenFileDialog / VistaFileDialog / VistaFolderBrowserDialog 成员的引用
    // 换成 System.Windows.Forms 里的 OpenFileDialog 或 FolderBrowserDialog。
    static int SwapDialogType()
    {
        var asmRef = FindAsmRef("System.Windows.Forms");
        // Without an existing System.Windows.Forms reference, no type refs are built and nothing
        // is swapped.
        if (asmRef == null) return 0;
        var winOpen = new TypeRefUser(mod, "System.Windows.Forms", "OpenFileDialog",   asmRef);
        var winFold = new TypeRefUser(mod, "System.Windows.Forms", "FolderBrowserDialog", asmRef);
        int done = 0;

        foreach (var t in mod.GetTypes())
        foreach (var m in t.Methods)
        {
            if (!m.HasBody) continue;
            foreach (var ins in m.Body.Instructions)
            {
                if (ins.Operand == null) continue;
                var op = ins.Operand as IMethod;
                if (op == null || op.DeclaringType == null) continue;
                var owner = op.DeclaringType.Name;

                if (owner != "VistaOpenFileDialog" && owner != "VistaFileDialog" &&
                    owner != "VistaFolderBrowserDialog") continue;

                // Inside a method named OpenFolderPanel, members of any of the three types go to
                // FolderBrowserDialog; elsewhere only VistaFolderBrowserDialog members do.
                ITypeDefOrRef target = (owner == "VistaFolderBrowserDialog" || m.Name == "OpenFolderPanel") ? winFold : winOpen;
                
                // The name and signature stay the same and only the declaring type changes; done
                // counts each rewritten instruction.
                ins.Operand = new MemberRefUser(mod, op.Name, op.MethodSig, target);
                done++;
            }
        }
        return done;
    }

    // 只承认"修复前"的快照, 不承认补丁派生物
    static string OriginalBackup(string dll)
    {
        var dir  = Path.GetDirectoryName(Path.GetFullPath(dll));
        var name = Path.GetFileName(dll);
        var cands = Directory.GetFiles(dir, name + ".bak_*")
                             .OrderByDescending(f => File.GetLastWriteTime(f))
                             .ToList();
        // 先挑没打过补丁的(真·原档), 找不到再退到最新
        foreach (var c in cands) if (!IsPatched(c)) return c;
        // The loop above also accepts a backup that fails to load or lacks the dialog type, since
        // IsPatched reports those as not patched.
        return cands.Count > 0 ? cands[0] : null;
    }

    static int Main(string[] args)
    {
        // Exit codes: 1 for usage or an unknown action, 2 for a missing file, 3 for no backup, 4
        // when nothing matched.
        if (args.Length < 2)
        {
            Console.WriteLine("usage:");
            Console.WriteLine("  VBridgerPatch.exe apply   <Assembly-CSharp.dll>");
            Console.WriteLine("  VBridgerPatch.exe restore <Assembly-CSharp.dll>");
            return 1;
        }

        string action = args[0];
        string dll    = args[1];

        if (!File.Exists(dll)) { Console.WriteLine("[ERROR] file not found: " + dll); return 2; }

        // --- 还原 ---
        if (action == "restore")
        {
            var bak = OriginalBackup(dll);
            if (bak == null) { Console.WriteLine("[ERROR] no backup found"); return 3; }
            File.Copy(bak, dll, overwrite: true);
            Console.WriteLine("[OK] restored from " + Path.GetFileName(bak));
            return 0;
        }

        // --- 打补丁 ---
        if (action != "apply") { Console.WriteLine("[ERROR] unknown action"); return 1; }

        // Skipping here keeps an already patched file from being saved as another backup.
        if (IsPatched(dll))
        {
            Console.WriteLine("[SKIP] already patched - nothing to do");
            return 0;                       // 幂等: 不覆盖旧原件
        }

        // 先备份(只在第一次打补丁前)
        var backup = dll + ".bak_" + DateTime.Now.ToString("MMddHHmmss");
        // With overwrite false, a second apply within the same second finds the name taken, and
        // File.Copy throws before the dll is changed.
        File.Copy(dll, backup, overwrite: false);
        Console.WriteLine("[1/4] backup: " + Path.GetFileName(backup));

        mod = ModuleDefMD.Load(File.ReadAllBytes(dll));
        Console.WriteLine("[2/4] loaded: " + mod.Name);

        int removed = RemoveOwner();
        Console.WriteLine("[2/4] owner-window calls removed: " + removed);

        int swapped = SwapDialogType();
        Console.WriteLine("[3/4] dialog refs swapped: " + swapped);

        mod.Write(dll);
        Console.WriteLine("[4/4] written: " + dll);
        Console.WriteLine("       size: " + (new FileInfo(dll).Length / 1024) + " KB");

        // Even when both counts are zero, the dll has already been rewritten by this point.
        if (removed == 0 && swapped == 0)
        {
            Console.WriteLine("[WARN] nothing matched - unsupported build?");
            return 4;
        }
        Console.WriteLine("[OK] done");
        return 0;
    }
}
