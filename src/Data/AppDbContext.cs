/*
 * Maps the local SQLite cache onto five tables, one per DbSet, and configures their keys and
 * indexes. Every key is supplied by the caller rather than generated by the database. Schedules
 * and exams are indexed by their date column for lookups by day. The pending log queue is indexed
 * by creation time as well as by its id.
 */
using Microsoft.EntityFrameworkCore;
using SchoolBell.Windows.Models;

namespace SchoolBell.Windows.Data;

/// <summary>
/// EF Core SQLite context for the local cache: schedules, tones, exams, the pending log send queue
/// and app settings.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each access calls Set&lt;T&gt;() instead of reading a stored field, so no property needs to
    /// be initialised in the constructor.
    /// </summary>
    public DbSet<CachedSchedule> CachedSchedules => Set<CachedSchedule>();

    public DbSet<CachedTone> CachedTones => Set<CachedTone>();

    public DbSet<CachedExam> CachedExams => Set<CachedExam>();

    public DbSet<PendingLog> PendingLogs => Set<PendingLog>();

    public DbSet<AppSetting> AppSettings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CachedSchedule>(entity =>
        {
            entity.HasKey(x => x.Id);
            // EF inserts the Id it is given rather than expecting SQLite to generate one, so
            // adding a second row with an existing Id fails when the changes are saved.
            entity.Property(x => x.Id).ValueGeneratedNever();
            // Supports queries that select a single day's schedule.
            entity.HasIndex(x => x.Date);
        });

        modelBuilder.Entity<CachedTone>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<CachedExam>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Id).ValueGeneratedNever();
            // Supports queries that filter or order exams by their date.
            entity.HasIndex(x => x.ExamDate);
        });

        modelBuilder.Entity<PendingLog>(entity =>
        {
            entity.HasKey(x => x.LogId);
            entity.Property(x => x.LogId).ValueGeneratedNever();
            entity.HasIndex(x => x.LogId);
            // Lets the queue be read oldest first without a full table scan.
            entity.HasIndex(x => x.CreatedAt);
        });

        modelBuilder.Entity<AppSetting>(entity =>
        {
            // The string key is the lookup itself, so each setting name maps to exactly one row.
            entity.HasKey(x => x.Key);
            entity.Property(x => x.Key).ValueGeneratedNever();
        });
    }
}
