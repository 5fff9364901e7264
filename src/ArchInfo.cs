using System;
using System.Runtime.InteropServices;

namespace SynoZa
{
    /// <summary>
    /// Détection de l'architecture Windows ARM64. IsWow64Process2 révèle ARM64 même en émulation x64,
    /// contrairement à Environment.Is64BitOperatingSystem qui répond vrai sur les deux.
    /// </summary>
    internal static class ArchInfo
    {
        /// <summary>
        /// Machine type value that IsWow64Process2 reports in nativeMachine for an ARM64 host.
        /// </summary>
        private const ushort IMAGE_FILE_MACHINE_ARM64 = 0xAA64;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(IntPtr hProcess, out ushort processMachine, out ushort nativeMachine);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>True si l'OS tourne en natif ARM64 (Snapdragon).</summary>
        internal static bool IsArm64OS { get { return _isArm64OS; } }

        /// <summary>
        /// Computed once when the class is first used; the OS architecture does not change while
        /// the process runs.
        /// </summary>
        private static readonly bool _isArm64OS = DetectArm64();

        private static bool DetectArm64()
        {
            try
            {
                ushort procMachine, nativeMachine;
                // nativeMachine gives the host architecture, so an x64 or x86 process emulated on
                // ARM64 still reports ARM64 here.
                if (IsWow64Process2(GetCurrentProcess(), out procMachine, out nativeMachine))
                    return nativeMachine == IMAGE_FILE_MACHINE_ARM64;
            }
            catch (EntryPointNotFoundException) { }
            catch (Exception) { }
            // Any failure, including a kernel32 without IsWow64Process2, is treated as "not
            // ARM64".
            return false;
        }
    }
}
