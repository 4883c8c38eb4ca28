/*
 * Builds this computer's fingerprint from up to four identifiers and keeps it in a static cache
 * for the life of the process. Current gathers the BIOS product UUID, the baseboard serial, the
 * system disk serial and the Windows MachineGuid into a keyed dictionary and hands it to
 * MachineId.Compose. Each collector swallows its own failures and returns null. A missing source
 * therefore leaves a null entry rather than stopping the others.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Management;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>
    /// Идентификатор компьютера для привязки лицензии: UUID и серийники оборудования из WMI (материнская плата,
    /// диск системы) и GUID Windows. Сетевые адреса не используются.
    /// </summary>
    internal static class MachineInfo
    {
        /// <summary>
        /// Filled by the first call that completes. Until then each call runs the WMI and registry
        /// queries again, and later hardware changes are not picked up.
        /// </summary>
        private static string _cached;

        public static string Current()
        {
            if (_cached != null)
            {
                return _cached;
            }
            // A null value means that source was unavailable; the keys go to Compose exactly as
            // written.
            var components = new Dictionary<string, string>
            {
                ["u"] = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"),
                ["b"] = Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
                ["d"] = SystemDiskSerial(),
                ["w"] = WindowsMachineGuid(),
            };
            var id = MachineId.Compose(components);
            _cached = id;
            return id;
        }

        /// <summary>Первое значение свойства из выборки WMI; null, если запрос не прошёл.</summary>
        private static string Wmi(string query, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                using (var objects = searcher.Get())
                {
                    foreach (var obj in objects)
                    {
                        // Each result object is disposed after use, including the one whose value
                        // is returned.
                        using (obj)
                        {
                            var value = obj[property]?.ToString();
                            // The first non-blank value wins; blank values are skipped rather than
                            // returned.
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                return value;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // WMI недоступен — используются остальные идентификаторы.
            }
            return null;
        }

        /// <summary>Серийный номер диска, на котором стоит Windows.</summary>
        private static string SystemDiskSerial()
        {
            try
            {
                // Example: a SystemDrive of C:\ is trimmed to C:, the form the Win32_LogicalDisk
                // key expects. If the variable is unset, C: is assumed.
                var drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
                // Two association hops: from the logical disk to its partitions, then from each
                // partition to the physical drives that hold it. The first non-blank drive serial
                // is returned.
                var query = "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + drive + "'} WHERE AssocClass=Win32_LogicalDiskToPartition";
                using (var searcher = new ManagementObjectSearcher(query))
                using (var partitions = searcher.Get())
                {
                    foreach (var partition in partitions)
                    {
                        using (partition)
                        {
                            var partitionId = partition["DeviceID"]?.ToString();
                            if (string.IsNullOrEmpty(partitionId))
                            {
                                continue;
                            }
                            var diskQuery = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partitionId
                                            + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition";
                            using (var diskSearcher = new ManagementObjectSearcher(diskQuery))
                            using (var disks = diskSearcher.Get())
                            {
                                foreach (var disk in disks)
                                {
                                    using (disk)
                                    {
                                        var serial = disk["SerialNumber"]?.ToString();
                                        if (!string.IsNullOrWhiteSpace(serial))
                                        {
                                            return serial;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>GUID установки Windows. Не меняется при обновлениях, но переустановка ОС создаст его заново.</summary>
        private static string WindowsMachineGuid()
        {
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same
                // MachineGuid as a 64-bit one, not the redirected branch.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var crypto = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing key or a value that is not a string gives null.
                    return crypto?.GetValue("MachineGuid") as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
