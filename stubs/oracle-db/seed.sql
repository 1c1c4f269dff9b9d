-- Small seed for the stand-in database (loaded by start.sh after schema.sql). Passwords:
-- admin1 / Admin@123 (seller_admin), issuer1 / Issuer@123 (invoice_issuer); both have a registered
-- device (DEV-ADMIN, DEV-ISSUER) and have logged in before.
INSERT INTO tel_user_role (id, role_name, role_name_ar) VALUES
  (1, 'seller_admin', 'مدير البائع'),
  (2, 'invoice_issuer', 'مصدر فواتير');

INSERT INTO tel_invoice_seller (id, seller_tin, seller_name, address, invoice_type, can_issue_move_order, print_max) VALUES
  (1, '300000000001', 'شركة النيل للتجارة', 'الخرطوم - شارع النيل', '1', 'Y', 2),
  (2, '300000000009', 'متجر الأمل', 'بورتسودان', '2', 'N', 1);

INSERT INTO tel_seller_quota (seller_id, invoice_type, quota, last_index) VALUES
  (1, 1, 100, 0), (1, 2, 100, 0), (1, -1, 50, 0), (2, 2, 5, 0);

INSERT INTO tel_sailpoint (id, name_ar, name_en, seller_id, sailpoint_type, address, state_name, city_name) VALUES
  (1, 'المركز الرئيسي', 'Head office', 1, 'HQ', 'شارع النيل', 'الخرطوم', 'الخرطوم'),
  (2, 'نقطة بيع أمدرمان', 'Omdurman shop', 1, 'SALE_POINT', 'السوق الكبير', 'الخرطوم', 'أمدرمان'),
  (3, 'مخزن بحري', 'Bahri store', 1, 'STOREHOUSE', 'المنطقة الصناعية', 'الخرطوم', 'بحري');

INSERT INTO tel_user_info (id, full_name, login_name, password, phone, email, status, tel_role_id, seller_id, sp_id, force_pwd_change, last_login) VALUES
  (1, 'مدير النيل', 'admin1', md5('Admin@123'), '0911000001', 'admin@nile.example', 'Y', 1, 1, 1, 'N', LOCALTIMESTAMP),
  (2, 'مصدر النيل', 'issuer1', md5('Issuer@123'), '0911000002', 'issuer@nile.example', 'Y', 2, 1, 2, 'N', LOCALTIMESTAMP);

INSERT INTO tel_user_mac (user_id, mac_add, is_active) VALUES (1, 'DEV-ADMIN', 'Y'), (2, 'DEV-ISSUER', 'Y');

INSERT INTO tel_currency (id, currency_code, name_ar, name_en, symbol, sub_unit_ar, exchange_rate, is_local, is_active) VALUES
  (1, 'SDG', 'الجنيه السوداني', 'Sudanese Pound', 'ج.س', 'قرش', 1, 'Y', 'Y'),
  (2, 'USD', 'الدولار الأمريكي', 'US Dollar', '$', 'سنت', 600, 'N', 'Y'),
  (3, 'EUR', 'اليورو', 'Euro', '€', 'سنت', 650, 'N', 'Y');

INSERT INTO tel_seller_currency (seller_id, currency_id, is_preferred) VALUES (1, 1, 'Y'), (1, 2, 'N');

INSERT INTO cat_type (id, cat_name) VALUES (1, 'سلع'), (2, 'خدمات');

INSERT INTO tel_rate (id, rate_value, div, mult, tax_type_id) VALUES (1, 17, 1, 1, 1), (2, 5, 1, 1, 2);

INSERT INTO tel_service (id, service_name, service_name_en, cat_type, rate_id, seller_id, sub_cat_id, main_cat_id) VALUES
  (1, 'مواد غذائية', 'Food', 1, 1, 1, 10, 1),
  (2, 'خدمات صيانة', 'Maintenance', 2, 1, 1, 20, 2);

INSERT INTO tel_service_extra_rate (service_id, rate_id, user_id) VALUES (10, 2, 1);

INSERT INTO tel_measuring_unit (id, unit_name, unit_name_en, status, seller_id) VALUES
  (1, 'قطعة', 'Piece', 'Y', 1),
  (2, 'كرتونة', 'Carton', 'Y', 1);

INSERT INTO tel_product (id, category_id, product_code, product_name, local_name, specification, unit, price, description, seller_id, status) VALUES
  (1, 1, 'P-001', 'سكر', 'Sugar', '50 كجم', '2', 100, 'سكر أبيض', 1, 'Y'),
  (2, 2, 'S-001', 'صيانة مكيف', 'AC service', 'زيارة', '1', 50, 'صيانة دورية', 1, 'Y');

INSERT INTO tel_product_price (product_id, currency_id, price, status, create_date) VALUES
  (1, 1, 100, 'Y', LOCALTIMESTAMP), (1, 2, 0.2, 'Y', LOCALTIMESTAMP),
  (2, 1, 50, 'Y', LOCALTIMESTAMP), (2, 2, 0.1, 'Y', LOCALTIMESTAMP);

INSERT INTO tel_invoice_buyer (buyer_tin, nat_id, buyer_name, buyer_name_en, phone, address, status) VALUES
  ('300000000002', NULL, 'مؤسسة الفجر', 'Alfajr Est.', '0912000002', 'الخرطوم', 'U'),
  (NULL, '1002003004', 'أحمد محمد', 'Ahmed Mohamed', '0912000004', 'أمدرمان', 'U'),
  (NULL, '1002003005', 'سارة علي', 'Sara Ali', '0912000005', 'بحري', 'D');

INSERT INTO all_tin (tin, ar_name, en_name, phone, physical_address, creg01_status) VALUES
  ('300000000002', 'مؤسسة الفجر', 'Alfajr Est.', '+249 912 000 002', 'الخرطوم', 'ACTIVE'),
  ('300000000003', 'شركة الصحراء', 'Sahara Co.', '+249 912-345-678', 'كسلا', 'ACTIVE'),
  ('300000000004', 'شركة موقوفة', 'Suspended Co.', '0912000009', 'سنار', 'SUSPENDED');

INSERT INTO tel_app_version_control (id, current_version, min_required_version, update_url, is_maintenance) VALUES
  (1, '1.0.0', '1.0.0', 'https://updates.example.invalid/taxpayer_terminal', 'N');
