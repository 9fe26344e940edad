/*
 * Clears stale password resets: loads every user, keeps those with a reset secret whose reset date
 * is missing or over a day old, and saves each back after RemoveResetPassword, one awaited save at
 * a time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
            {
                // A missing date counts as expired, and age uses local DateTime.Now: a reset 30
                // hours ago gives TotalDays 1.25 and is cleared, while exactly 24 hours gives 1.0
                // and stays.
                foreach (var serverUser in (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken)
                            .ConfigureAwait(false))
                         .Where(a => a.PasswordResetSecret != null && (a.PasswordResetDate == null ||
                                     DateTime.Now.Subtract((DateTime)a.PasswordResetDate).TotalDays > 1)))
                {
                    await _userDatabase.SaveAsync(serverUser.RemoveResetPassword(), cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
    }
}
