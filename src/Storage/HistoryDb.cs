/*
 * Keeps a SQLite history of STATUS snapshots. Each snapshot is one sample row, keyed by site and
 * local-time ticks, plus up to four room_sample rows linked by the sample id. A single connection
 * is opened in the constructor, and Insert and both loaders take the same lock, so writes and
 * reads never overlap. The loaders build JSON text by hand from the rows. LoadDayJson gives one
 * day's samples with nested room arrays, and LoadDatesJson gives the distinct days a site has
 * data.
 */
using ErvProtocol;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text;

namespace ErvCollector.Storage;

/// <summary>
/// 장기 이력 저장소 (SQLite). STATUS 의 운영 상태 스냅샷 + 룸별 값을 보존한다.
/// </summary>
public sealed class HistoryDb : IDisposable
{
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Serializes all use of _conn, which is shared by every caller.
    /// </summary>
    private readonly object _lock = new();

    public HistoryDb(string path)
    {
        _conn = new SqliteConnection("Data Source=" + path);
        _conn.Open();
        // WAL journaling with synchronous=NORMAL means fewer disk syncs per commit than the
        // default full mode.
        Exec("PRAGMA journal_mode=WAL;");
        Exec("PRAGMA synchronous=NORMAL;");
        Exec(@"CREATE TABLE IF NOT EXISTS sample(
                       id INTEGER PRIMARY KEY AUTOINCREMENT,
                       site TEXT NOT NULL, time INTEGER NOT NULL,
                       power INTEGER, runmode INTEGER, automode INTEGER, fanmode INTEGER,
                       sleep INTEGER, cook INTEGER, recover INTEGER, hystpreset INTEGER);");
        // Serves the site-plus-time-range filters in LoadDayJson and LoadDatesJson.
        Exec("CREATE INDEX IF NOT EXISTS ix_sample_site_time ON sample(site, time);");
        // The composite key rejects a second row for the same room of the same sample.
        Exec(@"CREATE TABLE IF NOT EXISTS room_sample(
                       sample_id INTEGER NOT NULL, room_idx INTEGER NOT NULL,
                       damper_sa INTEGER, damper_ra INTEGER,
                       co2 INTEGER, pm25 INTEGER, pm10 INTEGER, voc INTEGER,
                       temp INTEGER, humi INTEGER, led INTEGER, level INTEGER,
                       PRIMARY KEY(sample_id, room_idx));");
    }

    private void Exec(string sql)
    {
        using var c = _conn.CreateCommand();
        c.CommandText = sql;
        c.ExecuteNonQuery();
    }

    public void Insert(string site, StatusRecord s)
    {
        // Collapses the run and auto state into one code: RunMode 2 with AutoState 1 gives 1,
        // RunMode 2 with any other AutoState gives 2, and any other RunMode gives 0.
        int am = s.RunMode == 2 ? (s.AutoState == 1 ? 1 : 2) : 0;
        // SubMode bit 0 is sleep, bit 1 is cook, bit 2 is recover. For example, SubMode 5 gives
        // sleep=1, cook=0, recover=1.
        int sl = (s.SubMode & 1) != 0 ? 1 : 0;
        int ck = (s.SubMode & 2) != 0 ? 1 : 0;
        int rc = (s.SubMode & 4) != 0 ? 1 : 0;

        lock (_lock)
        {
            // The transaction makes the sample row and its room rows appear together. If an
            // exception occurs before Commit, disposing tx rolls everything back.
            using var tx = _conn.BeginTransaction();
            long id;
            using (var c = _conn.CreateCommand())
            {
                c.Transaction = tx;
                // last_insert_rowid in the same command returns the id just assigned, which links
                // the room rows below.
                c.CommandText = @"INSERT INTO sample(site,time,power,runmode,automode,fanmode,sleep,cook,recover,hystpreset) VALUES($st,$t,$p,$rm,$am,$fm,$sl,$ck,$rc,$hp); SELECT last_insert_rowid();";
                c.Parameters.AddWithValue("$st", site);
                // Local-time ticks are stored, and LoadDayJson and LoadDatesJson split days on
                // these same ticks.
                c.Parameters.AddWithValue("$t", DateTime.Now.Ticks);
                c.Parameters.AddWithValue("$p", s.Power);
                c.Parameters.AddWithValue("$rm", s.RunMode);
                c.Parameters.AddWithValue("$am", am);
                c.Parameters.AddWithValue("$fm", s.FanMode);
                c.Parameters.AddWithValue("$sl", sl);
                c.Parameters.AddWithValue("$ck", ck);
                c.Parameters.AddWithValue("$rc", rc);
                c.Parameters.AddWithValue("$hp", s.HystPreset);
                id = (long)(c.ExecuteScalar() ?? 0L);
            }
            using (var c = _conn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = @"INSERT INTO room_sample(sample_id,room_idx,damper_sa,damper_ra,co2,pm25,pm10,voc,temp,humi,led,level) VALUES($id,$ri,$dsa,$dra,$co2,$pm25,$pm10,$voc,$tp,$hm,$led,$lv);";
                // The parameters are created once and only their values change for each room,
                // reusing the same command.
                var pId = c.Parameters.Add("$id", SqliteType.Integer);
                var pRi = c.Parameters.Add("$ri", SqliteType.Integer);
                var pDsa = c.Parameters.Add("$dsa", SqliteType.Integer);
                var pDra = c.Parameters.Add("$dra", SqliteType.Integer);
                var pCo2 = c.Parameters.Add("$co2", SqliteType.Integer);
                var pPm25 = c.Parameters.Add("$pm25", SqliteType.Integer);
                var pPm10 = c.Parameters.Add("$pm10", SqliteType.Integer);
                var pVoc = c.Parameters.Add("$voc", SqliteType.Integer);
                var pTp = c.Parameters.Add("$tp", SqliteType.Integer);
                var pHm = c.Parameters.Add("$hm", SqliteType.Integer);
                var pLed = c.Parameters.Add("$led", SqliteType.Integer);
                var pLv = c.Parameters.Add("$lv", SqliteType.Integer);
                pId.Value = id;
                // At most four rooms are stored, and fewer if the record carries a shorter array.
                // room_idx is 0-based.
                for (int i = 0; i < 4 && i < s.Rooms.Length; i++)
                {
                    var r = s.Rooms[i];
                    pRi.Value = i;
                    pDsa.Value = r.DamperSa ? 1 : 0;
                    // The damper_ra column receives the DamperEa flag.
                    pDra.Value = r.DamperEa ? 1 : 0;
                    pCo2.Value = r.Co2; pPm25.Value = r.Pm25; pPm10.Value = r.Pm10; pVoc.Value = r.Voc;
                    pTp.Value = r.Temp; pHm.Value = r.Humi; pLed.Value = r.LedDim; pLv.Value = r.LoadScore;
                    c.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Returns a JSON array of the day's samples in insertion order. Only the date part of day is
    /// used, giving the range [midnight, next midnight) in ticks.
    /// </summary>
    public string LoadDayJson(string site, DateTime day)
    {
        long from = day.Date.Ticks;
        long to = day.Date.AddDays(1).Ticks;
        lock (_lock)
        {
            // 1) 시간순 샘플 행 + id 매핑 수집
            var ids = new List<long>();
            var rows = new List<string>();               // 행 문자열 (rooms[ 까지)
            var rowIndexById = new Dictionary<long, int>();// id -> rows index
            using (var c = _conn.CreateCommand())
            {
                // Ordering by id follows insertion order, which also fixes the order of the output
                // array.
                c.CommandText = @"SELECT id,time,power,runmode,automode,fanmode,sleep,cook,recover,hystpreset FROM sample WHERE site=$s AND time>=$a AND time<$b ORDER BY id ASC;";
                c.Parameters.AddWithValue("$s", site);
                c.Parameters.AddWithValue("$a", from);
                c.Parameters.AddWithValue("$b", to);
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    long id = r.GetInt64(0);
                    var t = new DateTime(r.GetInt64(1));
                    // The row string is left open after "rooms":[ so that room objects can be
                    // appended later, and it is closed with ]} during assembly.
                    var row = new StringBuilder();
                    row.Append("{\"t\":\"").Append(t.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append('"')
                       .Append(",\"date\":\"").Append(t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('"')
                       .Append(",\"power\":").Append(r.GetInt32(2))
                       .Append(",\"run_mode\":").Append(r.GetInt32(3))
                       .Append(",\"auto_mode\":").Append(r.GetInt32(4))
                       .Append(",\"fan_mode\":").Append(r.GetInt32(5))
                       .Append(",\"sleep\":").Append(r.GetInt32(6))
                       .Append(",\"cook\":").Append(r.GetInt32(7))
                       .Append(",\"recover\":").Append(r.GetInt32(8))
                       .Append(",\"hyst_preset\":").Append(r.GetInt32(9))
                       .Append(",\"rooms\":[");
                    rowIndexById[id] = rows.Count;
                    rows.Add(row.ToString());
                    ids.Add(id);
                }
            }
            // No samples means no room lookup is needed, and an empty array is returned.
            if (ids.Count == 0) return "[]";

            // 2) 룸 값 일괄 조회 (id 범위 스캔)
            var rooms = new Dictionary<long, List<string>>();
            using (var c = _conn.CreateCommand())
            {
                // One range query over the lowest and highest sample ids replaces a query per
                // sample. Rows in that range that belong to other sites are dropped by the
                // rowIndexById check.
                c.CommandText = @"SELECT sample_id,damper_sa,damper_ra,co2,pm25,pm10,voc,temp,humi,led,level FROM room_sample WHERE sample_id BETWEEN $min AND $max ORDER BY sample_id, room_idx;";
                c.Parameters.AddWithValue("$min", ids[0]);
                c.Parameters.AddWithValue("$max", ids[ids.Count - 1]);
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    long id = r.GetInt64(0);
                    if (!rowIndexById.ContainsKey(id)) continue;
                    if (!rooms.TryGetValue(id, out var list)) { list = new List<string>(); rooms[id] = list; }
                    list.Add("{\"damper_sa\":" + r.GetInt32(1) +
                             ",\"damper_ra\":" + r.GetInt32(2) +
                             ",\"co2\":" + r.GetInt32(3) + ",\"pm25\":" + r.GetInt32(4) +
                             ",\"pm10\":" + r.GetInt32(5) + ",\"voc\":" + r.GetInt32(6) +
                             ",\"temp\":" + r.GetInt32(7) + ",\"humi\":" + r.GetInt32(8) +
                             ",\"led\":" + r.GetInt32(9) + ",\"level\":" + r.GetInt32(10) + "}");
                }
            }

            // 3) JSON 조립
            var sb = new StringBuilder("[");
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(rows[i]);
                // A sample with no room rows still gets an empty rooms array, e.g.
                // {..."rooms":[]}.
                if (rooms.TryGetValue(ids[i], out var l))
                    sb.Append(string.Join(",", l));
                sb.Append("]}");
            }
            sb.Append(']');
            return sb.ToString();
        }
    }

    /// <summary>보유 데이터 날짜(YYYY-MM-DD) 목록 — 웹 달력용.</summary>
    public string LoadDatesJson(string site)
    {
        lock (_lock)
        {
            var days = new List<string>();
            using (var c = _conn.CreateCommand())
            {
                // 저장된 ticks 를 하루 단위로 나눠 날짜 추출
                c.CommandText = @"SELECT DISTINCT time/864000000000 FROM sample WHERE site=$s ORDER BY 1;";
                c.Parameters.AddWithValue("$s", site);
                using var reader = c.ExecuteReader();
                while (reader.Read())
                {
                    // Multiplying back gives that day's midnight. For example, any time at 13:00
                    // on a day maps to 00:00 of the same day.
                    var t = new DateTime(reader.GetInt64(0) * TimeSpan.TicksPerDay);
                    days.Add("\"" + t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\"");
                }
                return "[" + string.Join(",", days) + "]";
            }
        }
    }

    public void Dispose() => _conn.Dispose();
}
