/*
 * One row of the notice panel: which account it belongs to, what it says, when it came and how
 * many messages it stands for. The sidebar builds a row from a toast, a popup, a badge or an
 * unread count, folds an account's older rows into the newest one (Grouped, Count), marks rows
 * Seen when the account is viewed and drops them; the panel only draws them. A row owns its two
 * pictures and frees them in Dispose.
 */
using System;
using System.Drawing;

namespace DrateTra
{
    // Mot dong thong bao.
    internal class Notice : IDisposable
    {
        public string Key;                  // tai khoan (Account.Key)
        public string Text;                 // noi dung hoac tom tat
        public string Chat;                 // ten doan chat, neu biet
        public DateTime At = DateTime.Now;
        /// <summary>
        /// How many messages the row stands for; a group adds the unseen counts of the rows it
        /// folded in.
        /// </summary>
        public int Count = 1;
        public bool Seen;
        public bool Summary;                // doc tu so chua doc / cham do, khong tu mot tin cu the
        public bool Grouped;
        /// <summary>The unread count the summary counts its new messages from.</summary>
        public int Since;
        public Bitmap Picture;              // anh nguoi gui tu popup / toast
        public Bitmap Badge;                // huy hieu Zalo doc duoc
        public IntPtr Popup;                // cua so popup da hien tin nay
        public int[] Print;                 // dau vet popup, de biet popup con dang hien tin nay
        public ZaloList Row;                // dong chat trong danh sach Zalo

        public void Dispose()
        {
            // Nulled, so a row that is drawn or disposed again after this does not touch a freed
            // picture.
            if (Picture != null) { Picture.Dispose(); Picture = null; }
            if (Badge != null) { Badge.Dispose(); Badge = null; }
        }
    }
}
