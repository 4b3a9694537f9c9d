-- Stands in for a Sage 50 Accounts (UK) company: the rows of a small tool merchant, Hollin Tools Ltd,
-- trading in GBP with one euro customer. The ledgers, the audit trail, the invoicing module and the
-- orders agree with one another; the stock history is a sample. Loaded by setup.sh after schema.sql.

INSERT INTO COMPANY VALUES ('Hollin Tools Ltd', 4, 'GB');

INSERT INTO CURRENCY VALUES (1, 'GBP', 'Pound Sterling', 1), (2, 'EUR', 'Euro', 0), (3, 'USD', 'US Dollar', 0);

INSERT INTO SALES_LEDGER (ACCOUNT_REF, NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5, COUNTRY_CODE, E_MAIL,
  TELEPHONE, CONTACT_NAME, TRADE_CONTACT, TELEPHONE_2, CURRENCY, CREDIT_LIMIT, PAYMENT_DUE_DAYS, PAYMENT_DUE_FROM,
  ACCOUNT_ON_HOLD, INACTIVE_FLAG, STATUS_TEXT, RECORD_MODIFY_DATE) VALUES
('ACME01', 'Acme Garden Centres', '12 Mill Lane', 'Hinton', 'Bristol', 'Avon', 'BS1 4AA', 'GB', 'accounts@acme-garden.example',
  '0117 496 0001', 'Jane Porter', 'Sam Reed', '0117 496 0002', 1, 5000, 30, 0, 0, 0, 'Open', '2026-11-10 09:00:00'),
('BRIG01', 'Brigstock Hardware', '3 High Street', NULL, 'Kettering', 'Northants', 'NN14 3AB', 'GB', 'ap@brigstock.example',
  '01536 496 100', 'Tom Hale', NULL, NULL, 1, 1000, 30, 0, 1, 0, 'On hold', '2026-10-02 11:30:00'),
('CELT01', 'Celtic Bau GmbH', 'Hafenstrasse 8', NULL, 'Hamburg', NULL, '20457', 'DE', 'buchhaltung@celtic-bau.example',
  '+49 40 5550 100', 'Anke Vogt', NULL, NULL, 2, 3000, 30, 0, 0, 0, 'Open', '2026-11-25 08:15:00');

INSERT INTO PURCHASE_LEDGER (ACCOUNT_REF, NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5, COUNTRY_CODE, E_MAIL,
  TELEPHONE, CONTACT_NAME, TRADE_CONTACT, TELEPHONE_2, CURRENCY, CREDIT_LIMIT, PAYMENT_DUE_DAYS, PAYMENT_DUE_FROM,
  ACCOUNT_ON_HOLD, INACTIVE_FLAG, STATUS_TEXT, RECORD_MODIFY_DATE) VALUES
('STEEL1', 'Sheffield Steel Supply', 'Unit 4 Don Works', NULL, 'Sheffield', 'S Yorks', 'S3 8RB', 'GB', 'sales@sheffsteel.example',
  '0114 496 0300', 'Dev Patel', NULL, NULL, 1, 8000, 30, 0, 0, 0, 'Open', '2026-09-01 10:00:00'),
('TIMB01', 'Tamar Timber Co', 'Quay Road', NULL, 'Plymouth', 'Devon', 'PL1 2BX', 'GB', 'orders@tamartimber.example',
  '01752 496 020', 'Ruth Kerr', NULL, NULL, 1, 6000, 30, 0, 0, 0, 'Open', '2026-10-01 10:00:00');

INSERT INTO STOCK (STOCK_CODE, DESCRIPTION, STOCK_CAT_NAME, BARCODE, UNIT_OF_SALE, TAX_CODE, HAS_BOM, IGNORE_STK_LVL_FLAG,
  INACTIVE_FLAG, SALES_PRICE, AVERAGE_COST_PRICE, QTY_IN_STOCK, QTY_ALLOCATED, QTY_ON_ORDER, QTY_REORDER_LEVEL, QTY_REORDER,
  PURCHASE_REF, RECORD_MODIFY_DATE) VALUES
('HAM001', 'Claw hammer 16oz', 'Hand tools', '5012345000011', 'each', 'T1', 'N', 0, 0, 12.5, 6.0, 34, 8, 10, 10, 50, 'STEEL1', '2026-11-16 15:00:00'),
('SAW001', 'Panel saw 22in', 'Hand tools', '5012345000028', 'each', 'T1', 'N', 0, 0, 18.0, 9.1, 10, 10, 30, 12, 40, 'STEEL1', '2026-09-15 12:00:00'),
('PLK001', 'Oak plank 2m', 'Timber', NULL, 'length', 'T1', 'N', 0, 0, 24.0, 13.29, 70, 5, 0, 20, 40, 'TIMB01', '2026-10-25 14:00:00'),
('KIT001', 'Starter tool kit', 'Kits', NULL, 'each', 'T1', 'Y', 0, 0, 50.0, 27.0, 3, 0, 0, 0, 0, NULL, '2026-08-10 09:00:00'),
('DEL001', 'Delivery charge', 'Services', NULL, 'each', 'T1', 'N', 1, 0, 7.5, 0, 0, 0, 0, 0, 0, NULL, '2026-01-05 09:00:00');

INSERT INTO STOCK_TRAN VALUES
(1, 'HAM001', 'GI', '2026-09-01', 50, 38, 6.0, 0, 0, '2026-09-01 09:00:00'),
(2, 'SAW001', 'GI', '2026-09-02', 20, 10, 9.1, 0, 0, '2026-09-02 09:00:00'),
(3, 'PLK001', 'AI', '2026-08-01', 30, 0, 13.0, 0, 0, '2026-08-01 09:00:00'),
(4, 'KIT001', 'GI', '2026-08-01', 8, 5, 27.0, 0, 0, '2026-08-01 09:00:00'),
(5, 'KIT001', 'GO', '2026-08-10', -5, 0, 27.0, 0, 0, '2026-08-10 09:00:00'),
(6, 'HAM001', 'GO', '2026-09-15', -20, 0, 6.0, 0, 0, '2026-09-15 12:00:00'),
(7, 'SAW001', 'GO', '2026-09-15', -10, 0, 9.1, 0, 0, '2026-09-15 12:00:00'),
(8, 'HAM001', 'GO', '2026-10-01', -4, 0, 6.0, 0, 0, '2026-10-01 10:00:00'),
(9, 'PLK001', 'GI', '2026-10-25', 40, 0, 13.5, 2, 0, '2026-10-25 14:00:00'),
(10, 'HAM001', 'GI', '2026-11-08', 20, 0, 6.0, 1, 0, '2026-11-08 11:00:00'),
(11, 'HAM001', 'GO', '2026-11-16', -12, 0, 6.0, 0, 0, '2026-11-16 15:00:00');

INSERT INTO PRICE_LIST VALUES ('TRADE', 'Trade prices', 1, 'P', 0, '2026-06-01 09:00:00'), ('EURO', 'Euro prices', 2, 'P', 0, '2026-06-01 09:00:00');

INSERT INTO PRICE VALUES
('TRADE', 'HAM001', 'P', 0, 11.0, 0, '2026-06-01 09:00:00'),
('TRADE', 'SAW001', 'P', 0, 16.0, 0, '2026-06-01 09:00:00'),
('TRADE', 'PLK001', 'P', 1, 0, 0, '2026-06-01 09:00:00'),
('EURO', 'HAM001', 'P', 0, 14.5, 0, '2026-06-01 09:00:00');

INSERT INTO CONTACT_HISTORY_CONTACT_OUTCOME VALUES (1, 'Order placed', 0), (2, 'Call back later', 0);

INSERT INTO CONTACT_HISTORY VALUES
(1, 'C', 'ACME01', 1, '2026-10-28 10:15:00', 'Jane Porter', 'MANAGER', 1, NULL, 'Hammer reorder', 'Wants 20 hammers', 'and 10 saws', NULL, 0, '2026-10-28 10:30:00'),
(2, 'C', 'BRIG01', 5, '2026-11-12 14:00:00', 'Tom Hale', 'MANAGER', 2, '2026-12-03 09:00:00', 'Overdue invoice 1003', 'Chased by email', NULL, NULL, 0, '2026-11-12 14:05:00'),
(3, 'S', 'STEEL1', 9, '2026-11-20 11:00:00', 'Dev Patel', 'MANAGER', 0, NULL, 'Quarterly review', NULL, NULL, NULL, 0, '2026-11-20 12:00:00');

-- Audit trail. Sales: 1001 paid, 1002 part paid, 1003 overdue, 1004 in euros, credit 1005 unallocated.
-- Purchases: SS-4411 paid, TT-208 part paid and overdue, credit TT-C19 unallocated, SS-4502 not yet due.
INSERT INTO AUDIT_HEADER VALUES
(1, 'SI', 'ACME01', 1001, '1001', 'Invoice 1001', '2026-09-15', '2026-10-15', 1, 1, 500, 500, 100, 100, 600, 600, 0, 0, 0, '2026-10-10 16:00:00'),
(2, 'SI', 'ACME01', 1002, '1002', 'Invoice 1002', '2026-10-20', '2026-11-19', 1, 1, 1000, 1000, 200, 200, 1200, 1200, 700, 700, 0, '2026-11-10 16:00:00'),
(3, 'SI', 'BRIG01', 1003, '1003', 'Invoice 1003', '2026-08-10', '2026-09-09', 1, 1, 250, 250, 50, 50, 300, 300, 300, 300, 0, '2026-08-10 09:30:00'),
(4, 'SI', 'CELT01', 1004, '1004', 'Invoice 1004', '2026-11-25', '2026-12-25', 2, 1.16, 232, 200, 46.4, 40, 278.4, 240, 278.4, 240, 0, '2026-11-25 08:30:00'),
(5, 'SC', 'ACME01', 1005, '1005', 'Credit 1005', '2026-11-05', '2026-11-05', 1, 1, 50, 50, 10, 10, 60, 60, 60, 60, 0, '2026-11-05 10:00:00'),
(6, 'SR', 'ACME01', NULL, 'BACS', 'Receipt', '2026-10-10', NULL, 1, 1, 600, 600, 0, 0, 600, 600, 0, 0, 0, '2026-10-10 16:00:00'),
(7, 'SR', 'ACME01', NULL, 'BACS', 'Receipt', '2026-11-10', NULL, 1, 1, 500, 500, 0, 0, 500, 500, 0, 0, 0, '2026-11-10 16:00:00'),
(8, 'PI', 'STEEL1', NULL, 'SS-4411', 'Hammers and saws', '2026-09-05', '2026-10-05', 1, 1, 300, 300, 60, 60, 360, 360, 0, 0, 0, '2026-10-01 12:00:00'),
(9, 'PI', 'TIMB01', NULL, 'TT-208', 'Oak planks', '2026-10-01', '2026-10-31', 1, 1, 800, 800, 160, 160, 960, 960, 460, 460, 0, '2026-11-01 12:00:00'),
(10, 'PC', 'TIMB01', NULL, 'TT-C19', 'Damaged planks', '2026-10-15', NULL, 1, 1, 100, 100, 20, 20, 120, 120, 120, 120, 0, '2026-10-15 12:00:00'),
(11, 'PP', 'STEEL1', NULL, 'CHQ 301', 'Payment', '2026-10-01', NULL, 1, 1, 360, 360, 0, 0, 360, 360, 0, 0, 0, '2026-10-01 12:00:00'),
(12, 'PP', 'TIMB01', NULL, 'CHQ 302', 'Payment', '2026-11-01', NULL, 1, 1, 500, 500, 0, 0, 500, 500, 0, 0, 0, '2026-11-01 12:00:00'),
(13, 'PI', 'STEEL1', NULL, 'SS-4502', 'Saw blades', '2026-11-20', '2026-12-20', 1, 1, 150, 150, 30, 30, 180, 180, 180, 180, 0, '2026-11-20 12:00:00');

INSERT INTO AUDIT_SPLIT VALUES
(1, 1, 1, 'SI', '4000', 'Invoice 1001', 0, NULL, 'T1', 500, 500, 100, 100, '2026-09-15 12:00:00'),
(2, 2, 2, 'SI', '4000', 'Invoice 1002', 0, NULL, 'T1', 1000, 1000, 200, 200, '2026-10-20 12:00:00'),
(3, 3, 3, 'SI', '4000', 'Invoice 1003', 0, NULL, 'T1', 250, 250, 50, 50, '2026-08-10 09:30:00'),
(4, 4, 4, 'SI', '4000', 'Invoice 1004', 0, NULL, 'T1', 232, 200, 46.4, 40, '2026-11-25 08:30:00'),
(5, 5, 5, 'SC', '4000', 'Credit 1005', 0, NULL, 'T1', 50, 50, 10, 10, '2026-11-05 10:00:00'),
(6, 6, 6, 'SR', '1200', 'Receipt', 0, NULL, 'T9', 600, 600, 0, 0, '2026-10-10 16:00:00'),
(7, 7, 7, 'SR', '1200', 'Receipt', 0, NULL, 'T9', 500, 500, 0, 0, '2026-11-10 16:00:00'),
(8, 8, 8, 'PI', '5000', 'Claw hammers', 0, NULL, 'T1', 200, 200, 40, 40, '2026-09-05 12:00:00'),
(9, 9, 8, 'PI', '5000', 'Panel saws', 0, NULL, 'T1', 100, 100, 20, 20, '2026-09-05 12:00:00'),
(10, 10, 9, 'PI', '5001', 'Oak planks', 1, 'Workshop', 'T1', 800, 800, 160, 160, '2026-10-01 12:00:00'),
(11, 11, 10, 'PC', '5001', 'Damaged planks', 1, 'Workshop', 'T1', 100, 100, 20, 20, '2026-10-15 12:00:00'),
(12, 12, 11, 'PP', '1200', 'Payment', 0, NULL, 'T9', 360, 360, 0, 0, '2026-10-01 12:00:00'),
(13, 13, 12, 'PP', '1200', 'Payment', 0, NULL, 'T9', 500, 500, 0, 0, '2026-11-01 12:00:00'),
(14, 14, 13, 'PI', '5000', 'Saw blades', 0, NULL, 'T1', 150, 150, 30, 30, '2026-11-20 12:00:00');

-- Each allocation is written from both sides; the paying side (6, 7, 12, 13) settles no document.
INSERT INTO AUDIT_USAGE VALUES
(1, 'SR', 1, 6, '2026-10-10', 600, 600, 0, '2026-10-10 16:00:00'),
(2, 'SI', 6, 1, '2026-10-10', 600, 600, 0, '2026-10-10 16:00:00'),
(3, 'SR', 2, 7, '2026-11-10', 500, 500, 0, '2026-11-10 16:00:00'),
(4, 'SI', 7, 2, '2026-11-10', 500, 500, 0, '2026-11-10 16:00:00'),
(5, 'PP', 8, 12, '2026-10-01', 240, 240, 0, '2026-10-01 12:00:00'),
(6, 'PP', 9, 12, '2026-10-01', 120, 120, 0, '2026-10-01 12:00:00'),
(7, 'PP', 10, 13, '2026-11-01', 500, 500, 0, '2026-11-01 12:00:00'),
(8, 'PI', 13, 10, '2026-11-01', 500, 500, 0, '2026-11-01 12:00:00');

INSERT INTO INVOICE (INVOICE_NUMBER, INVOICE_TYPE_CODE, INVOICE_OR_CREDIT, POSTED_CODE, QUOTE_STATUS, QUOTE_EXPIRY_DATE,
  ACCOUNT_REF, NAME, INVOICE_DATE, PAYMENT_DUE_DATE, ORDER_NUMBER, CURRENCY, FOREIGN_RATE, FOREIGN_INVOICE_NET, INVOICE_NET,
  FOREIGN_INVOICE_TAX, INVOICE_TAX, FOREIGN_INVOICE_GROSS, INVOICE_GROSS, FOREIGN_CARR_NET, CARR_NET, FOREIGN_CARR_TAX, CARR_TAX,
  CARR_NOM_CODE, CARR_DEPT_NUMBER, CARR_DEPT_NAME, CARR_TAX_CODE, RECORD_MODIFY_DATE) VALUES
(1001, 0, 'Invoice', 1, NULL, NULL, 'ACME01', 'Acme Garden Centres', '2026-09-15', '2026-10-15', NULL, 1, 1, 500, 500, 100, 100, 600, 600, 70, 70, 14, 14, '4905', 0, NULL, 'T1', '2026-09-15 12:00:00'),
(1002, 0, 'Invoice', 1, NULL, NULL, 'ACME01', 'Acme Garden Centres', '2026-10-20', '2026-11-19', NULL, 1, 1, 1000, 1000, 200, 200, 1200, 1200, 0, 0, 0, 0, NULL, 0, NULL, NULL, '2026-10-20 12:00:00'),
(1003, 0, 'Invoice', 1, NULL, NULL, 'BRIG01', 'Brigstock Hardware', '2026-08-10', '2026-09-09', NULL, 1, 1, 250, 250, 50, 50, 300, 300, 0, 0, 0, 0, NULL, 0, NULL, NULL, '2026-08-10 09:30:00'),
(1004, 0, 'Invoice', 1, NULL, NULL, 'CELT01', 'Celtic Bau GmbH', '2026-11-25', '2026-12-25', NULL, 2, 1.16, 232, 200, 46.4, 40, 278.4, 240, 0, 0, 0, 0, NULL, 0, NULL, NULL, '2026-11-25 08:30:00'),
(1005, 3, 'Credit Note', 1, NULL, NULL, 'ACME01', 'Acme Garden Centres', '2026-11-05', '2026-11-05', NULL, 1, 1, 50, 50, 10, 10, 60, 60, 0, 0, 0, 0, NULL, 0, NULL, NULL, '2026-11-05 10:00:00'),
(1006, 6, 'Quotation', 0, 'Open', '2026-12-31', 'BRIG01', 'Brigstock Hardware', '2026-11-27', NULL, NULL, 1, 1, 90, 90, 18, 18, 108, 108, 0, 0, 0, 0, NULL, 0, NULL, NULL, '2026-11-27 09:00:00');

INSERT INTO INVOICE_ITEM VALUES
(1001, 1, 'HAM001', 'Claw hammer 16oz', 20, 'each', 12.5, 0, 0, 250, 250, 50, 50, '4000', 0, NULL, 'T1', 0, '2026-09-15 12:00:00'),
(1001, 2, 'SAW001', 'Panel saw 22in', 10, 'each', 18, 0, 0, 180, 180, 36, 36, '4000', 0, NULL, 'T1', 0, '2026-09-15 12:00:00'),
(1002, 1, 'HAM001', 'Claw hammer 16oz', 80, 'each', 12.5, 0, 0, 1000, 1000, 200, 200, '4000', 0, NULL, 'T1', 0, '2026-10-20 12:00:00'),
(1003, 1, 'KIT001', 'Starter tool kit', 5, 'each', 50, 0, 0, 250, 250, 50, 50, '4000', 0, NULL, 'T1', 0, '2026-08-10 09:30:00'),
(1004, 1, 'HAM001', 'Claw hammer 16oz', 16, 'each', 14.5, 0, 0, 232, 200, 46.4, 40, '4000', 0, NULL, 'T1', 0, '2026-11-25 08:30:00'),
(1005, 1, 'HAM001', 'Claw hammer 16oz (returned)', 4, 'each', 12.5, 0, 0, 50, 50, 10, 10, '4000', 0, NULL, 'T1', 0, '2026-11-05 10:00:00'),
(1006, 1, 'SAW001', 'Panel saw 22in', 5, 'each', 18, 0, 0, 90, 90, 18, 18, '4000', 0, NULL, 'T1', 0, '2026-11-27 09:00:00');

-- 501 part despatched (8 hammers late), 502 open, 503 complete, 504 a quotation.
INSERT INTO SALES_ORDER VALUES
(501, 0, 'Sales Order', '2026-11-02', '2026-11-16', 'Part', 'ACME01', 'Acme Garden Centres', 'PO-7781', 1, 1, 430, 430, 86, 86, 0, 0, 0, NULL, NULL, 0, '2026-11-16 15:00:00'),
(502, 0, 'Sales Order', '2026-11-20', '2026-12-10', '', 'BRIG01', 'Brigstock Hardware', NULL, 1, 1, 120, 120, 24, 24, 0, 0, 120, NULL, NULL, 0, '2026-11-20 10:00:00'),
(503, 0, 'Sales Order', '2026-09-28', '2026-10-01', 'Complete', 'CELT01', 'Celtic Bau GmbH', 'B-220', 2, 1.16, 58, 50, 11.6, 10, 0, 0, 0, NULL, NULL, 0, '2026-10-01 10:00:00'),
(504, 9, 'Quotation', '2026-11-28', NULL, '', 'ACME01', 'Acme Garden Centres', NULL, 1, 1, 360, 360, 72, 72, 0, 0, 0, '2026-12-28', 'Open', 0, '2026-11-28 09:00:00');

INSERT INTO SOP_ITEM VALUES
(501, 1, 'HAM001', 'Claw hammer 16oz', 20, 12, 'each', 12.5, 0, 0, 250, 250, 50, 50, '2026-11-16', '2026-11-16', 0, '2026-11-16 15:00:00'),
(501, 2, 'SAW001', 'Panel saw 22in', 10, 0, 'each', 18, 0, 0, 180, 180, 36, 36, '2026-12-05', '2026-12-05', 0, '2026-11-02 10:00:00'),
(502, 1, 'PLK001', 'Oak plank 2m', 5, 0, 'length', 24, 0, 0, 120, 120, 24, 24, '2026-12-10', '2026-12-10', 0, '2026-11-20 10:00:00'),
(503, 1, 'HAM001', 'Claw hammer 16oz', 4, 4, 'each', 14.5, 0, 0, 58, 50, 11.6, 10, '2026-10-01', '2026-10-01', 0, '2026-10-01 10:00:00'),
(504, 1, 'SAW001', 'Panel saw 22in', 20, 0, 'each', 18, 0, 0, 360, 360, 72, 72, NULL, NULL, 0, '2026-11-28 09:00:00');

-- PO 1 part received on GRN 1 (after the order's date, before its line's: on time), PO 2 received in full by goods-in without a GRN (late), PO 3 open.
INSERT INTO PURCHASE_ORDER VALUES
(1, '2026-11-01', '2026-11-06', 'On Order', 'Part', 'STEEL1', 'Sheffield Steel Supply', 1, 1, 270, 270, 54, 54, 0, '2026-11-08 11:00:00'),
(2, '2026-10-05', '2026-10-20', 'On Order', 'Complete', 'TIMB01', 'Tamar Timber Co', 1, 1, 540, 540, 108, 108, 0, '2026-10-25 14:00:00'),
(3, '2026-11-25', '2026-12-15', 'On Order', '', 'STEEL1', 'Sheffield Steel Supply', 1, 1, 180, 180, 36, 36, 0, '2026-11-25 09:00:00');

INSERT INTO POP_ITEM VALUES
(1, 1, 'HAM001', 0, 'Claw hammer 16oz', 'each', 30, 20, 6, 180, 180, '2026-11-10', 0, '2026-11-08 11:00:00'),
(1, 2, 'SAW001', 0, 'Panel saw 22in', 'each', 10, 0, 9, 90, 90, '2026-11-25', 0, '2026-11-01 09:00:00'),
(2, 1, 'PLK001', 0, 'Oak plank 2m', 'length', 40, 40, 13.5, 540, 540, '2026-10-20', 0, '2026-10-25 14:00:00'),
(3, 1, 'SAW001', 0, 'Panel saw 22in', 'each', 20, 0, 9, 180, 180, '2026-12-15', 0, '2026-11-25 09:00:00');

INSERT INTO GRN_ITEM VALUES (1, 1, 1, 1, 'STEEL1', 'HAM001', '2026-11-08', 20, 0, '2026-11-08 11:00:00');
