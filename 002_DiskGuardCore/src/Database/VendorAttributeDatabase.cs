namespace DiskGuard.Core.Database;
