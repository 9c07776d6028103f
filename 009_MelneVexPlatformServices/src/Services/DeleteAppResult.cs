/*
 * Declares the result of deleting an app: the counts of removed database rows and removed storage
 * objects.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Npgsql;

using MelneVex.Platform.Services.Container;

namespace MelneVex.Platform.Services.Services;

public sealed record DeleteAppResult(int DbRowsRemoved, int MinioObjectsRemoved);
