/*
 * Wraps the Identity DbContext to give application code saving and explicit transaction control.
 * BeginTransactionAsync stores one transaction in a field, and commit or rollback finishes it,
 * then disposes it and clears the field so a later transaction can start.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Storage;

namespace MelneVex.Identity.Infrastructure.Services;

public class UnitOfWork : IUnitOfWork
{
    private readonly IdentityDbContext _context;
    /// <summary>
    /// Null whenever no transaction is open.
    /// </summary>
    private IDbContextTransaction? _transaction;

    public UnitOfWork(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        _transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
    }

    /// <summary>
    /// Saves pending changes before committing, so callers need not save separately; with no open
    /// transaction it only saves.
    /// </summary>
    public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _context.SaveChangesAsync(cancellationToken);
            if (_transaction != null)
                await _transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            // Runs even when the save or commit throws, so a failed commit never leaves a
            // transaction open.
            if (_transaction != null)
            {
                await _transaction.DisposeAsync();
                _transaction = null;
            }
        }
    }

    /// <summary>
    /// With no open transaction, rollback does nothing.
    /// </summary>
    public async Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (_transaction != null)
                await _transaction.RollbackAsync(cancellationToken);
        }
        finally
        {
            if (_transaction != null)
            {
                await _transaction.DisposeAsync();
                _transaction = null;
            }
        }
    }
}
