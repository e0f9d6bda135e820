/*
 * Reads a running game process's memory to find the clubs run by human managers. It also works
 * out, for each loaded player, whether that player sits in a managed club's senior team, its
 * reserve/youth club group, or is contractually owned by it. Load finds the game module, hashes
 * its file to pick a GameBuild profile, and hands Detect a read delegate; every read and progress
 * call first runs the caller's check action, so a cancellation surfaces as an exception. Detect
 * checks managers in the staff array, walks each managed club's reserve graph, then classifies
 * every player-array entry. The bytes behind each decision are re-read at the end, so any change
 * during the scan rejects the whole result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
internal static class SquadReader {
    public const long Staff = 91240472L, Clubs = 91240840L, HumanClass=80480364L;
    static long I64(byte[] bytes,int offset){return BitConverter.ToInt64(bytes,offset);} static uint U32(byte[] bytes,int offset){return BitConverter.ToUInt32(bytes,offset);}
    static DateTime PackedDate(byte[] bytes,int offset){
        // The low 9 bits of the first UInt16 hold the day of year and the next UInt16 holds the
        // year. For example, ordinal 60 with year 2024 gives 1 Jan plus 59 days, which is 29 Feb
        // 2024.
        int ordinal=BitConverter.ToUInt16(bytes,offset)&511, year=BitConverter.ToUInt16(bytes,offset+2);
        // Day 366 is accepted only in leap years, and ordinal 0 is rejected because the mask can
        // produce it.
        if(year<1900 || year>2200 || ordinal<1 || ordinal>(DateTime.IsLeapYear(year)?366:365)) throw new InvalidDataException("Invalid game-world date.");
        return new DateTime(year,1,1).AddDays(ordinal-1);
    }
    /// <summary>
    /// Dereferences an 8-byte slot and insists that the target passes Memory.Valid, so a broken
    /// link aborts detection instead of yielding address 0.
    /// </summary>
    static long Pointer(Func<long,int,byte[]> read,long address){ long value=I64(read(address,8),0); if(!Memory.Valid(value)) throw new InvalidDataException("A required squad identity link is unavailable."); return value;}
    /// <summary>
    /// Reads a begin/end pointer pair and returns the raw 8-byte entries between them. For example,
    /// begin 0x1000 and end 0x1040 give 8 entries (64 bytes); limit caps the entry count.
    /// </summary>
    static byte[] Vector(Func<long,int,byte[]> read,long address,int limit,out long begin,out long end){
        byte[] bytes=read(address,16); begin=I64(bytes,0); end=I64(bytes,8);
        // Two null pointers are treated as an empty array, not as corruption.
        if(begin==0 && end==0) return new byte[0];
        if(!Memory.Valid(begin) || !Memory.Valid(end) || end<begin || (end-begin)%8!=0 || (end-begin)/8>limit) throw new InvalidDataException("Invalid or unsupported squad identity array.");
        return end==begin?new byte[0]:read(begin,(int)(end-begin));
    }
    static string Name(Func<long,int,byte[]> read,long pointer){
        if(!Memory.Valid(pointer)) return "";
        // Expects a 4-byte length prefix of 1 to 256 bytes. The strict UTF-8 decoder throws on
        // malformed bytes, and that, any failed read, or a control character yields "" so callers
        // can try a fallback field.
        try{ int byteLength=(int)U32(read(pointer,4),0); if(byteLength<1 || byteLength>256) return ""; string text = new UTF8Encoding(false,true).GetString(read(pointer+4,byteLength));
            foreach(char c in text) if(char.IsControl(c)) return ""; return text; } catch { return ""; }
    }
    static byte[] Part(byte[] bytes,int offset,int length){byte[] output=new byte[length];Array.Copy(bytes,offset,output,0,length);return output;}
    static bool Same(byte[] a,byte[] b){if(a.Length!=b.Length)return false;for(int i=0;i<a.Length;i++)if(a[i]!=b[i])return false;return true;}
    /// <summary>
    /// Overload with a no-op check, for callers that do not need cancellation.
    /// </summary>
    public static SquadEvidence Load(int pid,Snapshot snapshot,Action<string> progress){ return Load(pid,snapshot,progress,delegate(){});}
    public static SquadEvidence Load(int pid,Snapshot snapshot,Action<string> progress,Action check){
        // Any exception in this block, including one thrown by check, is turned into a
        // SquadEvidence that carries only a diagnostic.
        try{ check(); using(Process process=Process.GetProcessById(pid)){ ProcessModule module=null; foreach(ProcessModule candidate in process.Modules) if(candidate.ModuleName.Equals("game_plugin.dll",StringComparison.OrdinalIgnoreCase)) {module=candidate;break;} if(module==null) throw new InvalidDataException("FM module disappeared.");
                    // Hashes the module file on disk, formatted as lowercase hex without dashes,
                    // so GameBuild can select offsets for that exact build.
                    string digest; using(SHA256 hash=SHA256.Create()) using(FileStream stream=File.OpenRead(module.FileName)) { digest=BitConverter.ToString(hash.ComputeHash(stream)).Replace("-",String.Empty).ToLowerInvariant(); }
                    // A player snapshot taken under a different build would use different offsets,
                    // so the scan stops rather than mixing them.
                    GameBuild build=GameBuild.Resolve(digest); if(snapshot.Build!=null && snapshot.Build.Hash!=build.Hash) throw new InvalidDataException("Game build changed between player and squad scans.");
                    using(Memory memory=new Memory(pid)) { Func<long,int,byte[]> read=(address,count)=>{check();return memory.Read(address,count);}; progress("Identifying managed club and exact current squad links…");
                        // Progress messages are also routed through check, so a cancel request is
                        // noticed between reads as well.
                        return Detect(read,module.BaseAddress.ToInt64(),snapshot.Table,snapshot.Summary,text=>{check();progress(text);},build); } } }catch(Exception ex){return new SquadEvidence{Diagnostic="SQUAD COULD NOT BE DETECTED\r\nThe player database remains available. "+ex.Message+"\r\nPause FM, reload, and compare the supported build diagnostics. No club is inferred from names."};}
    }
    /// <summary>
    /// Defaults to the GameBuild.Previous profile.
    /// </summary>
    internal static SquadEvidence Detect(Func<long,int,byte[]> read,long module,DataTable players,string summary,Action<string> progress){return Detect(read,module,players,summary,progress,GameBuild.Previous);}
    internal static SquadEvidence Detect(Func<long,int,byte[]> read,long module,DataTable players,string summary,Action<string> progress,GameBuild build){
        // Each protected region pairs an address with the bytes seen there; all are compared again
        // after the scan.
        SquadEvidence output=new SquadEvidence(); var protectedRegions=new List<KeyValuePair<long,byte[]>>();
        // Header bytes of the date and the three entity arrays are kept so the final check can
        // detect relocation or a date advance.
        byte[] date=read(module+build.GameDate,4),pi=read(module+build.Players,24),si=read(module+build.Staff,16),ci=read(module+build.Clubs,16); DateTime today=PackedDate(date,0);
        // For example, a world date of 29 Feb 2024 must appear in the summary as "Game date 29 Feb
        // 2024".
        if(!summary.Contains("Game date "+today.ToString("dd MMM yyyy"))) throw new InvalidDataException("Player and squad snapshots refer to different game dates.");
        output.Date=today; long a,b;
        // Addresses of all valid clubs; later club links must land in this set to be trusted.
        byte[] clubVector=Vector(read,module+build.Clubs,1000000,out a,out b); var known=new HashSet<long>(); for(int c=0;c<clubVector.Length;c+=8) if(Memory.Valid(I64(clubVector,c)))known.Add(I64(clubVector,c));
        byte[] staffVector=Vector(read,module+build.Staff,1000000,out a,out b); var seen=new HashSet<long>(); var ids=new HashSet<uint>();
        // A staff record counts only if it passes these checks in turn: it is human for this
        // build, has a DOB at least 16 years before today and after 1900, has a non-zero id, and
        // has an employment contract. That contract must point back at record+1088, have job byte
        // 16, and lead to a known club whose senior team is the contract's team. A record listed
        // twice is skipped, but two records sharing an id abort the scan.
        for(int stride=0;stride<staffVector.Length;stride+=8){long record=I64(staffVector,stride);if(!Memory.Valid(record))continue;long typed;try{typed=I64(read(record,8),0);}catch{continue;}if(!build.Human(read,record,module,typed))continue;byte[] person=read(record,1304);DateTime birth;try{birth=PackedDate(person,1224);}catch{continue;}if(birth.Year<=1900||birth>today.AddYears(-16))continue;uint id=U32(person,1100);if(id==0||!seen.Add(record))continue;if(!ids.Add(id))throw new InvalidDataException("Ambiguous duplicate human-manager identity.");long employment=I64(person,1256);if(employment==0)continue;if(!Memory.Valid(employment))throw new InvalidDataException("Malformed human-manager employment link.");byte[] contract=read(employment,40);if(I64(contract,8)!=record+1088||contract[38]!=16)throw new InvalidDataException("Human-manager contract ownership or job could not be validated.");long teamAddress=I64(contract,16),clubAddress=Pointer(read,teamAddress+Schema.TeamClub);if(!known.Contains(clubAddress))throw new InvalidDataException("Managed club is absent from the club identity array.");byte[] club=read(clubAddress,208);uint clubId=U32(club,12);string clubName=Name(read,I64(club,Schema.ClubName));if(clubName.Length==0)clubName=Name(read,I64(club,200));if(clubId==0||clubName.Length==0)throw new InvalidDataException("Managed club identity is incomplete.");long seniorPointer=Pointer(read,clubAddress+24),senior=Pointer(read,seniorPointer);if(teamAddress!=senior)throw new InvalidDataException("Manager employment does not resolve to the club's senior team.");string name=Name(read,I64(person,1152));if(name.Length==0){long first=I64(person,1168),last=I64(person,1176);name=(Name(read,Memory.Valid(first)?Pointer(read,first):0)+" "+Name(read,Memory.Valid(last)?Pointer(read,last):0)).Trim();}if(name.Length==0)throw new InvalidDataException("Human-manager name could not be read.");
            // Saves the type word, id, employment link, contract, club id and senior-team chain
            // that justified accepting this manager.
            protectedRegions.Add(new KeyValuePair<long,byte[]>(record,Part(person,0,8)));protectedRegions.Add(new KeyValuePair<long,byte[]>(record+1100,Part(person,1100,4)));protectedRegions.Add(new KeyValuePair<long,byte[]>(record+1256,Part(person,1256,8)));protectedRegions.Add(new KeyValuePair<long,byte[]>(employment,contract));protectedRegions.Add(new KeyValuePair<long,byte[]>(clubAddress+12,Part(club,12,4)));protectedRegions.Add(new KeyValuePair<long,byte[]>(clubAddress+24,read(clubAddress+24,8)));protectedRegions.Add(new KeyValuePair<long,byte[]>(Pointer(read,clubAddress+24),BitConverter.GetBytes(senior)));
            ManagedSquad squad=new ManagedSquad{ManagerId=id,Manager=name,ClubId=clubId,Club=clubName,ClubAddress=clubAddress,SeniorTeam=senior};var queue=new Queue<long>();queue.Enqueue(clubAddress);
            // Breadth-first walk from the managed club through each club's reserve-team array at
            // +48 to each team's club. ClubGroup.Add stops cycles, and more than 128 clubs, or a
            // club missing from the club array, aborts the scan.
            while(queue.Count>0){long current=queue.Dequeue();if(!squad.ClubGroup.Add(current))continue;if(squad.ClubGroup.Count>128||!known.Contains(current))throw new InvalidDataException("Invalid reserve-club graph.");byte[] reserves=Vector(read,current+48,128,out a,out b);protectedRegions.Add(new KeyValuePair<long,byte[]>(current+48,read(current+48,16)));if(reserves.Length>0)protectedRegions.Add(new KeyValuePair<long,byte[]>(a,reserves));for(int offset=0;offset<reserves.Length;offset+=8){long team=I64(reserves,offset);if(!Memory.Valid(team))throw new InvalidDataException("Invalid reserve-team identity.");long reserveClub=Pointer(read,team+Schema.TeamClub);protectedRegions.Add(new KeyValuePair<long,byte[]>(team+Schema.TeamClub,BitConverter.GetBytes(reserveClub)));queue.Enqueue(reserveClub);}}
            // Re-reads the manager's key fields just before accepting the club, so a record that
            // changed mid-walk is not used.
            if(I64(read(record,8),0)!=typed || U32(read(record+1100,4),0)!=id || I64(read(record+1256,8),0)!=employment || !Same(contract,read(employment,40)))throw new InvalidDataException("Manager identity changed during squad detection.");output.Clubs.Add(squad);
        }
        if(output.Clubs.Count==0)throw new InvalidDataException("No employed human manager passed the identity checks. Unemployed or unsupported saves cannot provide a managed squad.");
        // The UID column must hold boxed uint values for this cast. A duplicate UID keeps the last
        // row, and the count check at the end then fails.
        var rowsById=new Dictionary<uint,DataRow>();foreach(DataRow row in players.Rows)rowsById[(uint)row["UID"]]=row;byte[] vector=Vector(read,module+build.Players,1000000,out a,out b);int unreadable=0;
        for(int i=0;i<vector.Length;i+=8)
        {
            // Reports once every 1000 entries (8000 bytes), e.g. at i=16000 it shows entry 2,000.
            if(i%8000==0)progress("Validating squad memberships: "+(i/8).ToString("N0")+" / "+(vector.Length/8).ToString("N0"));
            // build.Player returns the record bytes plus a shift that the contract back-reference
            // check relies on.
            long r=I64(vector,i); if(!Memory.Valid(r)){unreadable++;continue;} int shift; byte[] p;try{p=build.Player(read,r,module,out shift);}catch{unreadable++;continue;}
            uint id=U32(p,Schema.Uid);DataRow row;bool loaded=rowsById.TryGetValue(id,out row);if(id==0)continue;
            // A changed CA or PA means the game moved on after the player table was loaded.
            if(loaded && (Convert.ToInt32(row["CA"])!=BitConverter.ToUInt16(p,Schema.CA) || Convert.ToInt32(row["PA"])!=BitConverter.ToUInt16(p,Schema.PA)))throw new InvalidDataException("Player ability changed between scans. Pause FM and reload.");
            long team=I64(p,Schema.Team); long playerClub=0;
            // Team 0 leaves playerClub at 0. A bad team link is fatal only for players that are in
            // the table.
            if(team!=0){if(!Memory.Valid(team)){if(loaded)throw new InvalidDataException("Current-team identity is invalid for a loaded player.");continue;}try{playerClub=Pointer(read,team+Schema.TeamClub);}catch{if(loaded)throw;continue;}}
            if(!loaded){
                // Players absent from the table but linked to a managed club are only counted, as
                // a measure of what the snapshot lacks.
                foreach(ManagedSquad managed in output.Clubs){if(team==managed.SeniorTeam)managed.MissingSenior++;if(managed.ClubGroup.Contains(playerClub))managed.MissingInternal++;}
                continue;
            }
            // Needed so the final row-count comparison proves one-to-one coverage.
            if(output.Players.ContainsKey(id))throw new InvalidDataException("Duplicate player identity in membership scan.");
            // Familiarity codes outside 0 to 20 are treated as a misread record.
            SquadLink link=new SquadLink{Id=id,Team=team,Club=playerClub}; for(int posIndex=0;posIndex<Schema.PositionNames.Length;posIndex++){int code=p[Schema.Positions+posIndex];if(code<0||code>20)throw new InvalidDataException("Invalid position familiarity in membership snapshot.");link.Familiarity[Schema.PositionNames[posIndex]]=code;}
            // A null contract pointer means ownership is known, with OwnerClub left at its
            // default.
            long contractPointer=I64(p,816);link.OwnershipKnown=contractPointer==0;
            // The contract must name this player record as its owner. A null owner team means no
            // owning club. Otherwise the owner counts as known only when its club is in the club
            // array, and any failure marks ownership as unknown.
            if(Memory.Valid(contractPointer)){try{byte[] contract=read(contractPointer,24);if(I64(contract,8)!=r+Schema.Person+shift)throw new InvalidDataException("Player contract owner differs.");long owner=I64(contract,16);if(owner==0){link.OwnerClub=0;link.OwnershipKnown=true;}else{link.OwnerClub=Pointer(read,owner+Schema.TeamClub);link.OwnershipKnown=known.Contains(link.OwnerClub);}}catch{link.OwnershipKnown=false;}}
            output.Players.Add(id,link);
            foreach(ManagedSquad managed in output.Clubs)
            {
                // For members, the player's team field and that team's club link are protected, so
                // a transfer during the scan is caught.
                if(team==managed.SeniorTeam || managed.ClubGroup.Contains(playerClub))
                {
                    protectedRegions.Add(new KeyValuePair<long,byte[]>(r+Schema.Team,Part(p,Schema.Team,8)));
                    protectedRegions.Add(new KeyValuePair<long,byte[]>(team+Schema.TeamClub,BitConverter.GetBytes(playerClub)));
                }
            }
            // One player can land in Senior, Internal and Owned of the same club at once.
            foreach(ManagedSquad managed in output.Clubs){if(team==managed.SeniorTeam)managed.Senior.Add(id);if(managed.ClubGroup.Contains(playerClub))managed.Internal.Add(id);if(link.OwnershipKnown&&managed.ClubGroup.Contains(link.OwnerClub))managed.Owned.Add(id);}
        }
        // Any protected byte that differs now means the decisions above may rest on stale data.
        foreach(KeyValuePair<long,byte[]> region in protectedRegions)if(!Same(region.Value,read(region.Key,region.Value.Length)))throw new InvalidDataException("Managed identity, reserve graph or current squad links changed during detection. Pause and reload.");
        if(!Same(date,read(module+build.GameDate,4))||!Same(pi,read(module+build.Players,24))||!Same(si,read(module+build.Staff,16))||!Same(ci,read(module+build.Clubs,16)))throw new InvalidDataException("FM changed date or entity arrays during squad detection. Pause and reload.");
        // Each loaded row needs exactly one membership. The scan rejects duplicates, so equal
        // counts mean full coverage.
        if(output.Players.Count!=players.Rows.Count)throw new InvalidDataException("Squad membership coverage does not match the loaded player snapshot.");
        // Valid is set only after every check above has passed.
        output.Valid=true;output.Diagnostic="Managed club identity: validated human-manager person block + UID + valid DOB + owned Manager contract + senior team + club-array membership.\r\n"+output.Clubs.Count+" managed club(s); "+output.Players.Count.ToString("N0")+" loaded player memberships.\r\n"+unreadable+" unreadable/unrecognised player-array entries were excluded by the snapshot; counts are loaded records, not registration lists.\r\nScope: current senior team; internal successors include current youth/reserve club-group records. Current and contract-owner clubs distinguish incoming/outgoing players. Unknown ownership excludes external targets.\r\nInjuries, fitness, availability, squad status, finance, contracts and tactics are not assessed.\r\nExact supported module SHA-256: "+build.Hash+"\r\nBuild profile: "+build.Name;return output;
    }
}
