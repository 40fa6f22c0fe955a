// remediation files of the incident
var mf_json =
{"files":
[
{"res": "", "src": "", "file_path": "c:\\temp\\cp\\cp_zd.exe", "md5": "5d41402abc4b2a76b9719d911017c592", "reputation": "Trusted", "remediation": "Termination disabled in policy"},
{"res": "", "src": "", "file_path": "c:\\users\XXX\downloads\\cp_zd.exe", "md5": "7d793037a0760186574b0282f2f435e7", "reputation": "Unknown", "remediation": "None"}
]
}
;
