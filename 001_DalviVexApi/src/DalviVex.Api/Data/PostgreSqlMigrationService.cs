using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;

namespace DalviVex.Api.Data;

// دليل بيانات PostgreSQL أصلي مرشح لأخذ لقطة منه، مع مكوناته وبصمته
public sealed record PostgreSqlRescueCandidate(
    string DataDirectory,
    string MajorVersion,
    long ApproximateSizeBytes,
    bool HasBase,
    bool HasGlobal,
    bool HasWal,
    bool HasTablespaces,
    string Fingerprint);

// نتيجة أخذ لقطة من قاعدة أصلية: ملف النسخة الاحتياطية وحجمه و SHA-256 ودليل المصدر
public sealed record PostgreSqlRescueResult(
    string BackupFileName,
    long SizeBytes,
    string Sha256,
    string SourceDataDirectory,
    DateTime CompletedAt);

// طلب لقطة من دليل بذاته — يحمل بصمة المرشح اختيارياً
public sealed record PostgreSqlRescueDirectoryRequest(long UserNo, string Directory, string? Fingerprint = null);
