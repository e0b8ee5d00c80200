#!/bin/sh
# Stand-in for Lasso (Lasso.cmd), the vendor's storage, chassis and switch diagnostic tool.
# Reads the arguments of DeviceFilter.xml (-IP, -DT device type, -ON output name, -OP report
# folder, -UN user, -PD / -EP passwords on standard input) and writes under <report folder>/results
# the archive <name>.zip (a text report of the target, the time and the options) with the
# <name>.zip.gpg and <name>_Output.xml.gpg files the upload looks for; prints
# "Collections packaged into <folder>results" and "Return Code: <n> ". Windows paths are read the
# way Windows does (\ separates folders). Validation (-VALIDATE, report folder -RD): exit 0 when a
# password arrives; exit 2 (authentication failed) when a user or password is expected and none arrives.
# EqualLogic, Compellent and NAS appliances are read over SNMP: without a community string (-CS)
# that part fails and the run ends with the warning code 221 (one-time SNMP error).
ip=""; type=""; name=""; folder=""; user=""; validate=""; wantpw=""; community=""; options="$*"
while [ $# -gt 0 ]; do
  case "$1" in
    -IP) ip="$2"; shift ;;
    -DT) type="$2"; shift ;;
    -ON) name="$2"; shift ;;
    -OP|-RD) folder=$(printf '%s' "$2" | tr '\\' '/'); shift ;;
    -UN) user="$2"; wantpw=1; shift ;;
    -CS) case "$2" in -*) ;; *) community="$2"; shift ;; esac ;;
    -PD|-EP) wantpw=1 ;;
    -VALIDATE) validate=1; wantpw=1 ;;
  esac
  shift
done
password=""
if [ -n "$wantpw" ]; then
  IFS= read -r password || true
fi
if [ -n "$wantpw" ] && [ -z "$password" ]; then
  echo "Authentication failed for ${user:-the device} at $ip"
  echo "Return Code: 2 "
  exit 2
fi
code=0
case "$type" in
  *[Ee]qual[Ll]ogic*|*EQUALLOGIC*|*[Cc]ompellent*|*COMPELLENT*|*NAS[Aa]ppliance*|*NASAPPLIANCE*)
    if [ -z "$community" ]; then
      echo "SNMP collection of $ip failed: no community string"
      code=221
    fi ;;
esac
if [ -n "$validate" ]; then
  echo "Credentials of $type $ip validated"
  echo "Return Code: $code "
  exit $code
fi
if [ -z "$name" ] || [ -z "$folder" ]; then
  echo "Output name (-ON) and folder (-OP) are required" >&2
  echo "Return Code: 1 "
  exit 1
fi
results="$folder/results"
mkdir -p "$results"
work=$(mktemp -d)
{
  echo "Lasso report"
  echo "Target: $ip"
  echo "Device type: $type"
  echo "User: ${user:-none}"
  echo "Time: $(date -u +%Y-%m-%dT%H:%M:%SZ)"
  echo "Options: $options"
} > "$work/report.txt"
(cd "$work" && python3 -m zipfile -c "$work/report.zip" report.txt) || { rm -rf "$work"; echo "Return Code: 1 "; exit 1; }
mv "$work/report.zip" "$results/$name.zip"
cp "$results/$name.zip" "$results/$name.zip.gpg"
cp "$results/$name.zip" "$results/${name}_Output.xml.gpg"
rm -rf "$work"
echo "Collections packaged into $folder/results"
echo "Return Code: $code "
exit $code
