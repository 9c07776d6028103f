/*
 * Declares an asynchronous contract that builds a ComplianceReport for the period between two
 * given dates.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Platform.Infrastructure.Persistence;

public interface IComplianceReportService
{
    Task<ComplianceReport> GenerateReportAsync(DateTime from, DateTime to);
}
