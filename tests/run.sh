#!/bin/bash
# Starts WSDocumentManager as start.sh does and calls every operation over HTTP, as a portal does.
# User 1 holds every document action on the list's category, user 2 may only view and read,
# user 3 has no category (stubs/ContentUpdate/Content.xml).
cd "$(dirname "$0")/.."
bash start.sh || exit 1
trap 'bash start.sh stop >/dev/null' EXIT

B=http://127.0.0.1:8080/api
SECRET=YOUR_TOKEN_GENERATOR_SECRET
REFERER=http://127.0.0.1:8080/portal
WORK=$(mktemp -d)
passed=0
failed=0

# check NAME PATTERN ACTUAL: passes when ACTUAL matches the extended regular expression
check() {
    if [[ "$3" =~ $2 ]]; then
        passed=$((passed + 1))
        echo "ok   $1"
    else
        failed=$((failed + 1))
        echo "FAIL $1: expected /$2/, got: $3"
    fi
}
status() { curl -s -o /dev/null -w '%{http_code}' "$@"; }
location() { curl -s -o /dev/null -w '%{http_code} %{redirect_url}' -e "$REFERER" "$@"; }
token() { curl -s "$B/Token/GetUserToken/$SECRET/$1" | tr -d '"'; }
actions() { curl -s "$B/Document/GetActionsList/$1/$2/1"; }
list() { curl -s "$B/Document/GetDocumentsInList/$1/3/1"; }
counter() { echo "SELECT counter FROM cu_dbfile WHERE filename = :'name'" | PGPASSWORD=wsdm psql -h 127.0.0.1 -U wsdm -d wsdm -tA -v name="$1"; }

# the host starts Global; an error is logged through DevLog
LOGGED=$(cat src/App_Data/DevLog.txt 2>/dev/null | wc -l)
check "an unknown page gives 404" '^404$' "$(status http://127.0.0.1:8080/missing.aspx)"
check "the error is logged" 'Global.asax.cs.*missing.aspx' "$(tail -n +$((LOGGED + 1)) src/App_Data/DevLog.txt)"

# tokens
T1=$(token 1)
T2=$(token 2)
T3=$(token 3)
check "a token is a new GUID" '^[0-9a-f]{8}-[0-9a-f-]{27}$' "$T1"
check "a wrong secret gets no token" '^404$' "$(status "$B/Token/GetUserToken/wrong/1")"
check "the token resolves to its user" '^2$' "$(curl -s "$B/Token/GetUserID/$T2")"
check "an unknown token gives -1" '^-1$' "$(curl -s "$B/Token/GetUserID/no-such-token")"

# upload with detail fields; Size in MB, an empty Author as '-'
head -c 104858 /dev/urandom > "$WORK/report.bin"
ROW=$(curl -s -F "file=@$WORK/report.bin" -F "Title=Quarterly" -F "Description=Numbers" "$B/Document/UploadNewDocumentToAList?listId=3&token=$T1&language=1")
check "the upload gives its row" "Filename : 'report.bin'" "$ROW"
check "detail fields reach the row" "Title : 'Quarterly'.*Description : 'Numbers'" "$ROW"
check "Size is shown in MB, an empty Author as '-'" "Size : '0.1 MB',Author : '-'" "$ROW"
ID=$(grep -o "ID : '[0-9]*'" <<<"$ROW" | tr -dc 0-9)
check "the same file name again gives 403" '^403$' "$(status -F "file=@$WORK/report.bin" "$B/Document/UploadNewDocumentToAList?listId=3&token=$T1&language=1")"
check "a body that is not multipart gives 415" '^415$' "$(status -d "a=1" "$B/Document/UploadNewDocumentToAList?listId=3&token=$T1&language=1")"

# list, rights and actions
check "the list holds the row, with the user's actions" "ID : '$ID'.*Actions : \[1,2,3\]" "$(list "$T2")"
check "a bad token sees no rows" '^"\[\]"$' "$(list bad-token)"
check "the editor may delete" '^true$' "$(curl -s "$B/Document/IsAllowedToDoAction/$T1/$ID/Delete")"
check "the reader may not delete" '^false$' "$(curl -s "$B/Document/IsAllowedToDoAction/$T2/$ID/Delete")"
check "actions come sorted" '^\[1,2,3\]$' "$(actions "$T2" "$ID")"
check "no rights give []" '^\[\]$' "$(actions "$T3" "$ID")"

# find by file name
check "the file name gives the entry" "^$ID$" "$(curl -s "$B/Document/FindExistingDocumentId/$T1/3?filename=report.bin")"
check "an unknown name gives -1" '^-1$' "$(curl -s "$B/Document/FindExistingDocumentId/$T1/3?filename=none.bin")"
check "a user who may not see the list gets 403" '^403$' "$(status "$B/Document/FindExistingDocumentId/$T3/3?filename=report.bin")"

# download for viewing, then the file from GetFile.ashx
read -r CODE URL <<<"$(location "$B/Document/DownloadDocumentForViewing/$T2/$ID/1")"
check "viewing redirects to this service's handler" "^302 http://127.0.0.1:8080/GetFile.ashx\?obj=[0-9]+&token=$T2&language=1$" "$CODE $URL"
check "without a referrer it redirects to the published handler" "^302 http://localhost/GetPublishedFile.ashx\?obj=$ID&language=1$" "$(curl -s -o /dev/null -w '%{http_code} %{redirect_url}' "$B/Document/DownloadDocumentForViewing/$T2/$ID/1")"
check "no Read right gives 403" '^403$' "$(status "$B/Document/DownloadDocumentForViewing/$T3/$ID/1")"
FILE=$(grep -o 'obj=[0-9]*' <<<"$URL" | tr -dc 0-9)
BEFORE=$(counter report.bin)
HEADERS=$(curl -s -D - -o "$WORK/download.bin" "$URL")
check "the file comes back unchanged" '^same$' "$(cmp -s "$WORK/report.bin" "$WORK/download.bin" && echo same)"
check "as an attachment, with its cookie" 'attachment;filename=report.bin.*fileDownloadSuccess=true' "$(tr -d '\r\n' <<<"$HEADERS")"
check "the download counter rises" "^$((BEFORE + 1))$" "$(counter report.bin)"
check "not allowed gives 403" '^403$' "$(status "http://127.0.0.1:8080/GetFile.ashx?token=$T3&obj=$FILE&language=1")"
check "no file gives 404" '^404$' "$(status "http://127.0.0.1:8080/GetFile.ashx?token=$T2&obj=5&language=1")"

# download for editing checks out; check-in
check "no Modify right gives 403" '^403$' "$(status "$B/Document/DownloadDocumentForEditing/$T2/$ID/1")"
check "editing redirects to the handler" '^302 ' "$(location "$B/Document/DownloadDocumentForEditing/$T1/$ID/1")"
check "checked out to self drops View" '^\[2,3,4,5,6,7,8,9\]$' "$(actions "$T1" "$ID")"
check "checked out to another leaves only View" '^\[1\]$' "$(actions "$T2" "$ID")"
check "a check-in by another user is refused" '^403$' "$(status -X POST -d '' "$B/Checkout/Checkin/$T2/$ID")"
check "the user's own check-in clears it" '^200$' "$(status -X POST -d '' "$B/Checkout/Checkin/$T1/$ID")"
check "the reader's actions are back" '^\[1,2,3\]$' "$(actions "$T2" "$ID")"

# check out by file id
status -X POST -d '' "$B/Checkout/Checkout/$T2/$FILE" >/dev/null
check "the row shows the checkout by another" "ID : '$ID',Checkout_Date : '[^']+',Checkout_Contact : 'Victor Reader',CheckedOut : 'other'" "$(list "$T1")"
status -X POST -d '' "$B/Checkout/Checkin/$T2/$ID" >/dev/null

# replace the file, checked out for editing first, and check it in
printf 'second version\n' > "$WORK/report-v2.txt"
check "no Replace right gives 403" '^403$' "$(status -F "file=@$WORK/report-v2.txt" "$B/Document/ReplaceWithNewDocument?documentID=$ID&token=$T2&language=1")"
location "$B/Document/DownloadDocumentForEditing/$T1/$ID/1" >/dev/null
ROW=$(curl -s -F "file=@$WORK/report-v2.txt" -F "Title=Revised" -F "chkCheckIn=true" "$B/Document/ReplaceWithNewDocument?documentID=$ID&token=$T1&language=1")
check "the entry holds the new file and fields, checked in" "Title : 'Revised',Filename : 'report-v2.txt'.*CheckedOut : ''" "$ROW"

# edit the information
EDIT='{"MasterEntryID":4,"Title":"Edited","Author":"Eve","Description":"Changed"}'
check "no EditInformation right gives 403" '^403$' "$(status --data-urlencode "info=$EDIT" "$B/Document/EditDocumentInformation/$T2/$ID/1")"
check "the edit is accepted" '^200$' "$(status --data-urlencode "info=$EDIT" "$B/Document/EditDocumentInformation/$T1/$ID/1")"
check "the list shows the new values" "Title : 'Edited'.*Author : 'Eve',Description : 'Changed'" "$(list "$T1")"

# several documents at once
printf 'a' > "$WORK/one.txt"
printf 'b' > "$WORK/two.txt"
check "no CreateDocumentThroughIE right gives 403" '^403$' "$(status -F "f=@$WORK/one.txt" "$B/Document/UploadNewMultipleDocumentToAList?listId=3&token=$T2&language=1")"
ROWS=$(curl -s -F "f1=@$WORK/one.txt" -F "f2=@$WORK/two.txt" "$B/Document/UploadNewMultipleDocumentToAList?listId=3&token=$T1&language=1")
check "one row per file" "^\"\[\{.*Filename : 'one.txt'.*\},\{.*Filename : 'two.txt'.*\}\]\"$" "$ROWS"
ONE=$(grep -o "ID : '[0-9]*'" <<<"$ROWS" | head -n 1 | tr -dc 0-9)

# delete
check "no Delete right gives 403" '^403$' "$(status -X POST -d '' "$B/Document/DeleteDocument/$T2/$ID/1")"
check "the delete is accepted" '^200$' "$(status -X POST -d '' "$B/Document/DeleteDocument/$T1/$ID/1")"
check "the entry is gone from the list" '^gone$' "$(list "$T1" | grep -q "ID : '$ID'" || echo gone)"

# revoke
check "a wrong secret revokes nothing" '^404$' "$(status -X DELETE "$B/Token/Delete/wrong/2")"
check "the revocation is accepted" '^204$' "$(status -X DELETE "$B/Token/Delete/$SECRET/2")"
check "a revoked token gives -1" '^-1$' "$(curl -s "$B/Token/GetUserID/$T2")"
check "a revoked token is refused by the document calls" '^403$' "$(status "$B/Document/DownloadDocumentForViewing/$T2/$ONE/1")"

rm -rf "$WORK"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
